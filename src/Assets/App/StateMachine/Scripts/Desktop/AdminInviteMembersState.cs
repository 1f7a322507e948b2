/*
 * Collects a list of email addresses and sends team invitations for them from the admin's company.
 * Enter shows the invite canvas, wires its buttons and clears the email list, and Exit unwires
 * them. Sending first validates each row on its own and then checks each address against the
 * company's salespeople through queued async lookups that share the _checkPassed flag. When those
 * lookups are done, a coroutine sends one Invitation per valid address. After every save succeeds,
 * it shows a success popup and moves to the supplied next state, or goes back if none was given.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using System;
using App;
using EmailScroller;
using Cysharp.Threading.Tasks;

namespace Desktop
{
    public class DesktopAdminInviteMembersState : global::Aldalix.FiniteStateMachine.State
    {
        private DesktopStateMachine _sm;
        private Invitation _currentInvitation;
        /// <summary>
        /// Optional state to move to after sending succeeds. It is taken from the Enter parameters
        /// and stays null when none is supplied.
        /// </summary>
        private global::Aldalix.FiniteStateMachine.State _nextState;

        /// <summary>
        /// Reset to true at the start of each check and cleared by any row that fails, including
        /// failures reported later from async lookup callbacks.
        /// </summary>
        bool _checkPassed;
        /// <summary>
        /// Cap on the number of email rows. The add button is enabled only while the row count is
        /// below this value.
        /// </summary>
        private int _invitationsLimit = 10;

        public DesktopAdminInviteMembersState(DesktopStateMachine stateMachine) : base("DesktopAdminInviteMembersState", stateMachine)
        {
            _sm = stateMachine;
        }

        #region State machine callbacks
        public override void Enter()
        {
            base.Enter();

            // Cleared on each entry so a target from an earlier visit is not reused.
            _nextState = null;
            if (parameters.Length == 1 && parameters[0] != null && parameters[0] is global::Aldalix.FiniteStateMachine.State)
                _nextState = (global::Aldalix.FiniteStateMachine.State)parameters[0];

            _sm.SideMenu.ShowMenu(true);
            _sm.SideMenu.SelectTeamsButton();
            _sm.SideMenu.GetCompanyInfo();
            _sm.SalespersonViewsSendInvitesEmailListState_Canvas.enabled = true;
            // Listeners are added on every Enter and removed in Exit, so repeated visits do not
            // stack duplicate handlers.
            _sm.SalespersonViewsSendInvitesEmailListState_Button_SendInvites.onClick.AddListener(OnButtonSendInvitesClicked);
            _sm.SalespersonViewsSendInvitesEmailListState_Button_AddInvite.onClick.AddListener(OnButtonAddInviteClicked);
            _sm.SalespersonViewsSendInvitesEmailListState_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsSendInvitesEmailListState_EmailScrollerController.Clear();
            // Deleting a row re-runs the limit check. For example, at 10 rows the add button is
            // disabled, and deleting one row brings the count to 9, which enables it again.
            _sm.SalespersonViewsSendInvitesEmailListState_EmailScrollerController.SetOnRowDeleteDelegate(CheckEmailsLimit);
        }

        public override void Exit()
        {
            global::Aldalix.UniTaskUtility.StopRun(_sm);
            base.Exit();
            _sm.SalespersonViewsSendInvitesEmailListState_Canvas.enabled = false;
            _sm.SalespersonViewsSendInvitesEmailListState_Button_SendInvites.onClick.RemoveListener(OnButtonSendInvitesClicked);
            _sm.SalespersonViewsSendInvitesEmailListState_Button_AddInvite.onClick.RemoveListener(OnButtonAddInviteClicked);
            _sm.SalespersonViewsSendInvitesEmailListState_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        }

        public override bool Validate()
        {
            // This state always accepts entry.
            return true;
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }
        private void OnButtonAddInviteClicked()
        {
            _sm.SalespersonViewsSendInvitesEmailListState_EmailScrollerController.AddRow();
            CheckEmailsLimit();
        }

        private void CheckEmailsLimit()
        {
            EmailScrollerController emailScrollerController = _sm.SalespersonViewsSendInvitesEmailListState_EmailScrollerController;
            // Adding the tenth row gives 10 < 10, which is false, so the button turns off.
            _sm.SalespersonViewsSendInvitesEmailListState_Button_AddInvite.interactable = emailScrollerController.GetData().Count < _invitationsLimit;
        }

        private void OnButtonSendInvitesClicked()
        {
            CheckEmails();
        }

        private void CheckEmails()
        {
            AppManager.SetLoadingScreen(true);
            EmailScrollerController emailScrollerController = _sm.SalespersonViewsSendInvitesEmailListState_EmailScrollerController;
            List<Data> emailsData = emailScrollerController.GetData();
            List<Data> validEmails = new List<Data>();
            // Assume success until a row or a lookup reports a problem.
            _checkPassed = true;

            for (int i = 0; i < emailsData.Count; i++)
            {
                // Rows with a null entry, a null email or a blank email get a warning, and no
                // lookup is queued for them.
                if (string.IsNullOrEmpty(emailsData[i]?.Email?.Trim()))
                {
                    emailsData[i].CellView?.ShowWarning("Please, add the email to proceed");
                    _checkPassed = false;
                    continue;
                }
                // The stored email is trimmed and lower-cased in place, so the row keeps the
                // normalized value.
                emailsData[i].Email = emailsData[i].Email.Trim().ToLowerInvariant();
                if (!EmailUtility.IsEmailValid(emailsData[i].Email))
                {
                    emailsData[i].CellView?.ShowWarning("Email is invalid");
                    _checkPassed = false;
                    continue;
                }
                // This is an exact, case-sensitive comparison with the admin's email as it is
                // stored.
                if (emailsData[i].Email.Equals(_sm.AuthManager.User.Email))
                {
                    emailsData[i].CellView?.ShowWarning("Admins can’t invite themselves to be salespeople");
                    _checkPassed = false;
                    continue;
                }
                User invitedUserCache = new User();
                // Each callback captures its own copy of the row index. The loop variable i is
                // shared by all iterations and would hold the final count by the time the
                // callbacks run.
                int index = i;

                global::Aldalix.UniTaskUtility.AddToList(invitedUserCache.GetAllWithTask<User>(
                    delegate (List<User> users)
                    {
                        if (users?.Count > 0)
                        {
                            emailsData[index].CellView?.ShowWarning("Email is part of your company");
                            _checkPassed = false;
                        }
                        else
                        {
                            // Only addresses that match no salesperson in this company are
                            // collected for sending.
                            validEmails.Add(emailsData[index]);
                        }
                    },
                    delegate (string error)
                    {
                        emailsData[index].CellView?.ShowWarning("Could not check email");
                        _checkPassed = false;
                    }, new Dictionary<string, string>{ { "UserType", User.UserTypes.Salesperson.ToString() }, { "CompanyId", _sm.AuthManager.User.CompanyId }, { "Email", emailsData[index].Email } }
                ));
            }

            // validEmails is handed over while the lookups may still be filling it. OnCheckFinish
            // reads both it and _checkPassed only when the continuation runs.
            global::Aldalix.UniTaskUtility.WaitAllInSequence(_sm, () => _sm.StartCoroutine(OnCheckFinish(validEmails))).Forget();
        }

        private System.Collections.IEnumerator OnCheckFinish(List<Data> emailsData)
        {
            yield return null;

            // If any row failed, the whole send is cancelled, and the valid rows are not sent
            // either.
            if (!_checkPassed)
            {
                AppManager.SetLoadingScreen(false);
                yield break;
            }
        
            // With no rows at all, nothing is sent and the loading screen is hidden.
            if (emailsData == null || emailsData.Count < 1)
            {
                AppManager.SetLoadingScreen(false);
                yield break;
            }

            SendAllInvitations(emailsData);
        }

        private void SendAllInvitations(List<Data> emailsData)
        {
            AppManager.SetLoadingScreen(true);
            bool failed = false;
            emailsData.ForEach(data =>
            {
                Invitation invitation = new Invitation(_sm.AuthManager.User.Id, _sm.AuthManager.User.CompanyId, data.Email);
                // The success callback does nothing, and any save error sets the shared failed
                // flag.
                global::Aldalix.UniTaskUtility.AddToList(invitation.AddOrUpdateDbWithTask(() => { }, error => failed = true));
            });

            // The completion step runs only if no save reported an error.
            global::Aldalix.UniTaskUtility.WaitAllInSequence(_sm, () => { if (!failed) SendAllInvitationsCompleted(); }).Forget();
        }

        private void SendAllInvitationsCompleted()
        {
            _sm.Popup_SuccessMessagePopup.Display("Invitations have been sent");

            // A supplied next state takes priority over returning to the previous state.
            if (_nextState != null)
            {
                _sm.ChangeState(_nextState);
                return;
            }

            _sm.Back();
        }
        #endregion

    }
}
