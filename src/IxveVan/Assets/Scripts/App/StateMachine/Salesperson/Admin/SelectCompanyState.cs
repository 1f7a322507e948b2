/*
 * Loads the signed-in account's profiles of one user type, then the company of each profile, and
 * shows the pairs in a scroll list. Enter fetches the main user and queues one fetch per matching
 * profile. Once those finish in sequence, it starts GetCompanies, which queues one company fetch
 * per user and runs them in parallel. OnGetAllCompanies then either jumps to admin setup for an
 * unnamed company or sorts and shows the list. Exit stops pending runs and clears the shared
 * _companies list.
 */
using App;
using TMPro;
using UnityEngine;
using Aldalix;
using Cysharp.Threading.Tasks;
using Aldalix.FiniteStateMachine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;

public class SelectCompanyState : State
{
    AppStateMachine _sm;

    /// <summary>
    /// Pairs of profile user and their company, filled by the GetCompanies callbacks and read only
    /// after all fetches finish; cleared on each run and on exit.
    /// </summary>
    List<(User, Company)> _companies = new();

    public SelectCompanyState(AppStateMachine stateMachine) : base("SelectCompanyState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        AppManager.SetLoadingScreen(true);
        // The cast relies on Validate's check that parameters[0] is a bool; true selects customer
        // profiles, false salesperson ones.
        bool isCustomer = (bool)parameters[0];
        User.UserTypes userType = isCustomer ? User.UserTypes.Customer : User.UserTypes.Salesperson;

        _sm.SelectCompany_ScrollController.SetList(null);
        _sm.SelectCompany_Salesperson_InfoPanel.SetActive(false);
        _sm.SelectCompany_Customer_InfoPanel.SetActive(false);

        _sm.SelectCompany_Canvas.enabled = true;

        _sm.SelectCompany_BackButton.onClick.AddListener(OnButtonBackClicked);

        _sm.SelectCompany_Subtitle_Text.text = $"As a {userType}";
        User mainUser = new User(_sm.AuthManager.User.FirebaseUserId);

        List<User> users = new();

        // The callback parameter shadows mainUser with the fetched copy, whose UserProfiles are
        // read here.
        _sm.StartCoroutine(mainUser.GetWithTask((mainUser) =>
        {
            foreach (UserProfile profile in mainUser.UserProfiles.Values)
            {
                if (profile.UserType == userType)
                {
                    User applicationUser = new User(profile.ProfileId);
                    UniTaskUtility.AddToList(applicationUser.GetWithTask((user) =>
                   {
                       users.Add(user);
                   }));

                }
            }

            // The company step starts only after every queued profile fetch has added its user, so
            // users is complete when GetCompanies reads it.
            UniTaskUtility.WaitAllInSequence(_sm, () =>
            {
                _sm.StartCoroutine(GetCompanies(users, userType));
            }).Forget();
        }));
    }

    IEnumerator GetCompanies(List<User> users, User.UserTypes userType)
    {
        yield return new WaitForEndOfFrame();
        _companies.Clear();

        foreach (User user in users)
        {
            // Profiles were already filtered by type, so this rechecks the loaded user's own type.
            if (user.UserType == userType)
            {
                Company company = new Company(user.CompanyId);

                UniTaskUtility.AddToList(company.GetWithTask((company) =>
                {
                    _companies.Add((user, company));
                }));
            }
        }

        UniTaskUtility.WaitAllInParallel(_sm, OnGetAllCompanies).Forget();
    }

    public override void Exit()
    {
        UniTaskUtility.StopRun(_sm);
        base.Exit();
        _sm.SelectCompany_Canvas.enabled = false;
        _sm.SelectCompany_ScrollController.SetList(null);
        _companies.Clear();

        _sm.SelectCompany_BackButton.onClick.RemoveListener(OnButtonBackClicked);

    }
    public override bool Validate()
    {
        if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(bool))
        {
            return false;
        }

        return true;
    }

    void OnGetAllCompanies()
    {
        AppManager.SetLoadingScreen(false);
        
        foreach ((User user, Company company) in _companies)
        {
            // An admin whose company has no name yet is switched to that user and sent to personal
            // information setup instead of seeing the list; only the first such pair in fetch
            // order counts.
            if(string.IsNullOrEmpty(company.Name) && user.UserRole == User.UserRoles.Admin)
            {
                Debug.Log("UserId = " + user.Id + " CompanyID = " + company.Id);
                _sm.AuthManager.SetUser(user);
                _sm.ResetHomeStates();
                _sm.ChangeState(_sm.salespersonAdminPersonalInformationState);
                return;
            }
        }

        SortCompanies();

        // The info panels appear only when there is exactly one entry: the salesperson panel for
        // an admin salesperson, the customer panel for any customer.
        _sm.SelectCompany_Salesperson_InfoPanel.SetActive(_companies.Count > 0 && _companies[0].Item1.UserType == User.UserTypes.Salesperson && _companies[0].Item1.UserRole == User.UserRoles.Admin && _companies.Count < 2);
        _sm.SelectCompany_Customer_InfoPanel.SetActive(_companies.Count > 0 && _companies[0].Item1.UserType == User.UserTypes.Customer && _companies.Count < 2);

        _sm.SelectCompany_ScrollController.SetList(_companies);
    }
    void SortCompanies()
    {
        // Non-archived users come first because false sorts before true, so an archived "Alpha"
        // follows an active "zeta"; names compare case-insensitively, and a null name counts as
        // empty.
        var sortedCompanies = _companies
          .OrderBy(set => set.Item1.IsArchived)                    // Sort by IsArchived
          .ThenBy(set => set.Item2.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)  // Then sort by Name
          .ToList();

        _companies.Clear();
        _companies.AddRange(sortedCompanies);
    }

    void OnButtonBackClicked()
    {
        _sm.Back();
    }
}
