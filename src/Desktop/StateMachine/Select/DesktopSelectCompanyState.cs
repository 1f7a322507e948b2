/*
 * Lists the companies the signed-in account can act for, limited to customer profiles when the
 * state is entered as a home owner and to salesperson profiles otherwise. Enter loads the main
 * user, queues a load for each matching profile and waits for them in sequence; GetCompanies then
 * queues each profile's company and waits for those in parallel before OnGetAllCompanies fills the
 * scroll list. Results build up in _companies, which Exit clears along with the pending waits and
 * the back-button listener. An admin profile whose company has no name skips the list and goes to
 * the admin personal-information state.
 */
using App;
using Cysharp.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;
using Aldalix.FiniteStateMachine;
using static App.User;
using static UnityEngine.UI.Button;

namespace Desktop
{
    public class DesktopSelectCompanyState : State
    {
        private DesktopStateMachine _sm;

        /// <summary>
        /// Pairs each profile user with its loaded company; filled by load callbacks, then
        /// reordered in place by SortCompanies.
        /// </summary>
        private List<(User, Company)> _companies = new List<(User, Company)>();

        public DesktopSelectCompanyState(DesktopStateMachine stateMachine) : base("DesktopSelectCompanyState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Validate has already required parameters[0] to be a bool, so this cast cannot fail;
            // true selects customer profiles, false selects salesperson profiles.
            bool isHomeOwner = (bool)parameters[0];
            UserTypes userType = isHomeOwner ? UserTypes.Customer : UserTypes.Salesperson;

            // Empties any list left from an earlier visit while the new data loads.
            _sm.SelectCompany_ScrollController.SetList(null);

            _sm.SelectCompany_Salesperson_InfoPanel.SetActive(false);

            _sm.SelectCompany_Canvas.enabled = true;
            _sm.MainBackButton.gameObject.SetActive(true);
            _sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.SideMenu.ShowMenu(false);

            User currentUser = new User(_sm.AuthManager.User.FirebaseUserId);
            List<User> users = new List<User>();

            AppManager.SetLoadingScreen(true);
            _sm.StartCoroutine(currentUser.GetWithTask<User>((User mainUser) =>
            {
                foreach (var item in mainUser.UserProfiles)
                {
                    if (item.Value.UserType != userType)
                        continue;
                    User u = new User(item.Value.ProfileId);
                    // AddToList queues this load so the WaitAllInSequence below waits for it;
                    // users is filled only inside these callbacks.
                    u.GetWithTask<User>((User user) =>
                    {
                        users.Add(user);
                    }).AddToList();
                }

                UniTaskUtility.WaitAllInSequence(_sm, () =>
                {
                    _sm.StartCoroutine(GetCompanies(users, userType));
                }).Forget();
            }));
        }

        private IEnumerator GetCompanies(List<User> users, UserTypes userType)
        {
            yield return new WaitForEndOfFrame();
            foreach (User user in users)
            {
                // The type is checked again on the loaded profile itself, so only profiles whose
                // own type matches get a company lookup.
                if (user.UserType != userType)
                    continue;
                Company userCompany = new Company(user.CompanyId);
                userCompany.GetWithTask<Company>((Company company) =>
                {
                    _companies.Add((user, company));
                }).AddToList();
            }

            UniTaskUtility.WaitAllInParallel(_sm, OnGetAllCompanies).Forget();
        }

        public override void Exit()
        {
            // Stops the queued waits from Enter and GetCompanies before the canvas, list and
            // listener are torn down.
            UniTaskUtility.StopRun(_sm);
            base.Exit();
            _sm.SelectCompany_Canvas.enabled = false;
            _sm.SelectCompany_ScrollController.SetList(null);
            _companies.Clear();
            _sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.MainBackButton.gameObject.SetActive(false);
        }

        public override bool Validate()
        {
            if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(bool))
            {
                return false;
            }

            return true;
        }

        private void OnGetAllCompanies()
        {
            AppManager.SetLoadingScreen(false);

            foreach (var item in _companies)
            {
                // The first matching pair wins: an admin whose company Name is null or empty
                // becomes the current user, and the list is never shown.
                if (string.IsNullOrEmpty(item.Item2.Name) && item.Item1.UserRole == UserRoles.Admin)
                {
                    _sm.AuthManager.SetUser(item.Item1);
                    _sm.ResetHomeStates();
                    _sm.ChangeState(_sm.salespersonAdminPersonalInformationState);
                    return;
                }
            }

            SortCompanies();
            // Count > 0 together with Count < 2 means exactly one entry, so the panel shows only
            // when that single entry is a salesperson admin.
            _sm.SelectCompany_Salesperson_InfoPanel.SetActive(_companies.Count > 0 && _companies[0].Item1.UserType == UserTypes.Salesperson && _companies[0].Item1.UserRole == UserRoles.Admin && _companies.Count < 2);

            _sm.SelectCompany_ScrollController.SetList(_companies);
        }

        /// <summary>
        /// OrderBy puts false before true, so unarchived entries come first; a null name sorts as
        /// an empty string, placing it ahead of named companies within its group.
        /// </summary>
        private void SortCompanies()
        {
            // archived companies in bottom of list, sort alphabetically ignoring case
            var sortedCompanyList = _companies
                .OrderBy(set => set.Item1.IsArchived)
                .ThenBy(set => set.Item2.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            _companies.Clear();
            _companies.AddRange(sortedCompanyList);
        }

        private void OnButtonBackClicked()
        {
            // Coming back from the salesperson profile screen simply returns there; any other
            // origin signs out without remembering credentials and goes to the home state.
            if (_sm.GetPreviousState() == _sm.salespersonProfileInformation)
                _sm.Back();
            else
            {
                _sm.AuthManager.RememberUserCredentials = false;
                _sm.AuthManager.SignOut();
                _sm.ChangeState(_sm.homeState);
            }
        }
    }
}
