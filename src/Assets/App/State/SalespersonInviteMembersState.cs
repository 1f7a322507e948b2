/*
 * Lets the current user build a list of email addresses and invite them as salespeople of their
 * company, as one state of the app's state machine. Enter shows the canvas, wires three buttons
 * and clears the email list. Exit stops queued task runs, hides the canvas and unhooks the same
 * listeners. Sending runs in stages. CheckEmails normalizes and filters the rows and queues one
 * user lookup per address. OnCheckFinish shows any warnings, SendAllInvitations queues one
 * invitation write per surviving address, and SendAllInvitationsCompleted moves on. The lookup
 * callbacks write into a shared list and message that are read only after every queued task
 * finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Aldalix;
using Aldalix.FiniteStateMachine;
using Cysharp.Threading.Tasks;

namespace App
{
    public class SalespersonInviteMembersState : State
    {
        #region Members
        protected AppStateMachine _sm;
        private Invitation currentInvitation;
        /// <summary>
        /// Optional state to switch to after a successful send; when it is null the machine goes
        /// Back instead.
        /// </summary>
        private State nextState;
        #endregion

        #region State Callbacks
        public SalespersonInviteMembersState(AppStateMachine stateMachine) : base(nameof(SalespersonInviteMembersState), stateMachine)
        {
            _sm = stateMachine;
        }

        #region Lifecycle
        public override void Enter()
        {
            base.Enter();

            //Reset
            nextState = null;
            // Only a single State parameter is honoured; any other parameter shape leaves
            // nextState null, so success falls back to _sm.Back().
            if (parameters.Length == 1 && parameters[0] != null && parameters[0] is State)
            {
                nextState = (State)(parameters[0]);
            }

            _sm.SalespersonViewsSendInvitesEmailListState_Canvas.enabled = true;

            // Each listener added here is removed in Exit; without that, re-entering the state
            // would register it again and one click would run the handler twice.
            _sm.SalespersonViewsSendInvitesEmailListState_Button_SendInvites.onClick.AddListener(OnButtonSendInvitesClicked);
            _sm.SalespersonViewsSendInvitesEmailListState_Button_AddInvite.onClick.AddListener(OnButtonAddInviteClicked);
            _sm.SalespersonViewsSendInvitesEmailListState_Button_Back.onClick.AddListener(OnButtonBackClicked);

            _sm.SalespersonViewsSendInvitesEmailListState_EmailScrollerController.Clear();
        }

        public override void Exit()
        {
            // Runs queued against _sm by this state's lookups and writes are stopped through
            // UniTaskUtility before the base Exit and the UI teardown.
            UniTaskUtility.StopRun(_sm);
            base.Exit();

            _sm.SalespersonViewsSendInvitesEmailListState_Canvas.enabled = false;

            _sm.SalespersonViewsSendInvitesEmailListState_Button_SendInvites.onClick.RemoveListener(OnButtonSendInvitesClicked);
            _sm.SalespersonViewsSendInvitesEmailListState_Button_AddInvite.onClick.RemoveListener(OnButtonAddInviteClicked);
            _sm.SalespersonViewsSendInvitesEmailListState_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        #endregion
        #endregion

        #region Events
        #region Buttons
        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnButtonAddInviteClicked()
        {
            _sm.SalespersonViewsSendInvitesEmailListState_EmailScrollerController.AddRow();
        }

        private void OnButtonSendInvitesClicked()
        {
            CheckEmails();
        }
        #endregion
        #endregion

        #region Local Methods
        private void CheckEmails()
        {
            AppManager.SetLoadingScreen(true);

            List<EmailScroller.Data> currentData = _sm.SalespersonViewsSendInvitesEmailListState_EmailScrollerController.GetData();
            List<EmailScroller.Data> validEmails = new List<EmailScroller.Data>();
            string message = "";

            foreach (EmailScroller.Data data in currentData)
            {
                // Null rows, null emails and whitespace-only entries such as "  " are dropped
                // silently, with no warning added.
                if (string.IsNullOrEmpty(data?.Email?.Trim()))
                {
                    continue;
                }

                data.Email = data.Email.Trim().ToLowerInvariant();

                if (!EmailUtility.IsEmailValid(data.Email))
                {
                    message += "\nEmail is invalid: " + data.Email + "\n";
                    continue;
                }

                if (data.Email.Equals(_sm.AuthManager.User.Email))
                {
                    message += "\nAdmins can’t invite themselves to be salespeople\n";
                    continue;
                }

                // Queues a query for Salesperson users with this company id and email. Any match
                // turns into a warning instead of an invite, and a query error also adds a warning
                // and drops the address.
                UniTaskUtility.AddToList(new User().GetAllWithTask<User>(new System.Action<List<User>>((List<User> users) =>
                  {
                      if (users?.Count > 0)
                      {
                          message += "\nEmail is part of your company : " + data.Email + ".\n";
                      }
                      else
                      {
                          validEmails.Add(data);
                      }
                  }),
                  new System.Action<string>((string error) =>
                  {
                      message += "\nCould not check email: " + data.Email + "\n";
                  }),
                  new Dictionary<string, string>()
                  {
                      {
                        nameof(User.UserType),
                        User.UserTypes.Salesperson.ToString()
                      },
                      {
                        nameof(User.CompanyId),
                        _sm.AuthManager.User.CompanyId
                      },
                      {
                        nameof(User.Email),
                        data.Email
                      }
                  },
                  null, true, false, 3, 0));
            }

            // Runs once all queued lookups have finished, so validEmails and message are complete
            // before the coroutine reads them.
            UniTaskUtility.WaitAllInSequence(_sm, () =>
            {
                _sm.StartCoroutine(OnCheckFinish(validEmails, message));
            }).Forget();
        }

        private IEnumerator OnCheckFinish(List<EmailScroller.Data> emailsData, string message)
        {
            yield return null;

            // When there are warnings, the loading screen is hidden and the sends happen only
            // through the popup's confirm callback. The remaining valid addresses are still
            // invited, even if that list is empty.
            if (!string.IsNullOrEmpty(message))
            {
                AppManager.SetLoadingScreen(false);
                _sm.GotIt_Popup.Open("Warnings:" + message,
                     () =>
                     {
                         SendAllInvitations(emailsData);
                     }
                );
            }
            else
            {
                SendAllInvitations(emailsData);
            }
        }

        private void SendAllInvitations(List<EmailScroller.Data> emailsData)
        {
            AppManager.SetLoadingScreen(true);
            // One flag is shared by every write callback. A single failed write stops the
            // completion step, so neither the success popup nor the navigation happens.
            bool failed = false;

            emailsData.ForEach((data) =>
            {
                UniTaskUtility.AddToList(new Invitation(
                    _sm.AuthManager.User.Id,
                    _sm.AuthManager.User.CompanyId,
                    data.Email,
                    null,
                    null,
                    null,
                    User.UserTypes.Salesperson,
                    User.UserRoles.Regular)
                    .AddOrUpdateDbWithTask(new FirestoreCollection.OnAddedSuccess(() => { }), (string error) => { failed = true; }, null));
            });

            // Waits for every queued invitation write before checking the failure flag.
            UniTaskUtility.WaitAllInSequence(_sm, () =>
            {
                if (!failed) SendAllInvitationsCompleted();
            }).Forget();

        }

        /// <summary>
        /// Clears the loading screen and shows the success message with 3 passed to Display. It
        /// then goes to nextState if one was given on Enter, otherwise back.
        /// </summary>
        private void SendAllInvitationsCompleted()
        {
            AppManager.SetLoadingScreen(false);

            _sm.Popup_SuccessMessagePopup.Display("Invitations have been sent", 3);

            if (nextState != null)
            {
                _sm.ChangeState(nextState);
            }
            else
            {
                _sm.Back();
            }
        }
        #endregion
    }
}
