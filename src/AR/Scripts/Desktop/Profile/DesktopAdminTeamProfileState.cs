/*
 * Shows one team member's profile, loaded by the id passed as the first state parameter, and lets
 * the viewer chat, email or start an in-app call with that person. Admins viewing someone else can
 * also archive or restore the account. Enter wires six button listeners, fetches the user in a
 * coroutine and then calls Display. Exit removes the same six listeners. An in-app call is a
 * CallRequest written to the database and then watched for updates. The request is held in one
 * field, so at most one is pending; it is deleted when the call is accepted, dismissed or
 * cancelled.
 */
using System;
using App;
using Aldalix;

namespace Desktop
{
    public class DesktopAdminTeamProfileState : Aldalix.FiniteStateMachine.State
    {
        private DesktopStateMachine _sm;
        public User salesperson;
        private string salespersonId;
        /// <summary>
        /// The pending in-app call request, or null; StartCall replaces it and
        /// CancelCallViaAppRequest deletes it and clears it.
        /// </summary>
        private CallRequest callRequest;
        private bool showBackButton;

        public DesktopAdminTeamProfileState(DesktopStateMachine stateMachine) : base("DesktopAdminTeamProfileState",
            stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            App.AppManager.SetLoadingScreen(true);
            _sm.SideMenu.ShowMenu(true);

            // Validate has already checked that parameters[0] is a non-null string, so ToString
            // returns the id itself.
            salespersonId = parameters[0].ToString();
            // The second parameter is optional and defaults to showing the Back button; if present
            // it must be a bool or the cast throws.
            showBackButton = parameters.Length >= 2 ? (bool)parameters[1] : true;

            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Canvas.enabled = true;

            // Each listener added here is removed in Exit, so re-entering the state does not make
            // a click fire twice.
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Back.onClick.AddListener(
                OnButtonBackClicked);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_GoToChat.onClick.AddListener(
                OnButtonGoToChatClicked);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_CallViaApp.onClick.AddListener(
                OnButtonCallViaAppClicked);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Email.onClick.AddListener(
                OnButtonSendEmailClicked);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive.onClick.AddListener(
                OnButtonArchiveClick);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore.onClick.AddListener(
                OnButtonRestoreClicked);
            
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Back.gameObject.SetActive(showBackButton);

            App.User user = new App.User(salespersonId);

            // The fetch runs as a coroutine on the state machine; on a request error the state
            // just goes back without showing the profile.
            _sm.StartCoroutine(user.GetWithTask<App.User>((user) =>
            {
                if (user == null)
                {
                    const string error = "Could not find salesperson";
                    UnityEngine.Debug.LogError(error);
                    _sm.Popup_ErrorMessagePopup.Display(error);
                    _sm.Back();
                }

                salesperson = user;

                Display();
                App.AppManager.SetLoadingScreen(false);
            }, (error) => { _sm.Back(); }));
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Canvas.enabled = false;

            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Back.onClick.RemoveListener(
                OnButtonBackClicked);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_GoToChat.onClick.RemoveListener(
                OnButtonGoToChatClicked);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_CallViaApp.onClick.RemoveListener(
                OnButtonCallViaAppClicked);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Email.onClick.RemoveListener(
                OnButtonSendEmailClicked);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive.onClick.RemoveListener(
                OnButtonArchiveClick);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore.onClick.RemoveListener(
                OnButtonRestoreClicked);
        }

        public override bool Validate()
        {
            // Rejects a missing, null or non-string first parameter, so Enter can rely on
            // parameters[0] being the user id.
            if (parameters.Length == 0 ||
                parameters[0] == null ||
                parameters[0].GetType() != typeof(string))
            {
                return false;
            }

            return true;
        }

        public override void Display()
        {
            base.Display();

            // Each field falls back to empty text when salesperson is null, which is its value
            // after Clear.
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonName.text =
                salesperson != null ? salesperson.FullNameOrEmail : "";
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonEmail.text =
                salesperson != null ? salesperson.Email : "";
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonPhoneNumber.text =
                salesperson is { PhoneNumber: not null } ? salesperson.PhoneNumber.ToString() : "";
            // The role is shown as the enum member's name, for example the text "Admin" for
            // UserRoles.Admin.
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_UserType.text =
                salesperson != null ? Enum.GetName(typeof(User.UserRoles), salesperson.UserRole) : "";

            // Despite its name, this is true both for the viewer's own profile and for any
            // archived user; in either case chat and in-app call are disabled.
            var isCurrentUser =
                _sm.AuthManager.User.Id.Equals(salesperson?.Id) || (salesperson != null && salesperson.IsArchived);

            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_GoToChat.interactable = !isCurrentUser;
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_CallViaApp.interactable = !isCurrentUser;

            // Only an admin looking at someone else gets the archive controls; everyone else has
            // both buttons hidden and returns here.
            if (_sm.AuthManager.User.UserRole != App.User.UserRoles.Admin ||
                _sm.AuthManager.User.Id.Equals(salesperson?.Id))
            {
                _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive.gameObject.SetActive(false);
                _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore.gameObject.SetActive(false);
                return;
            }

            // Exactly one of Archive or Restore is shown, chosen by IsArchived; with no loaded
            // user neither button is changed.
            if (salesperson != null)
                _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive.gameObject.SetActive(
                    !salesperson.IsArchived);
            if (salesperson != null)
                _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore.gameObject.SetActive(
                    salesperson.IsArchived);
        }

        public override void Clear()
        {
            base.Clear();
            salesperson = null;
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnButtonSendEmailClicked()
        {
            // An empty email would only open a bare "mailto:" link, so it is reported the same way
            // as a missing user.
            if (salesperson == null || string.IsNullOrEmpty(salesperson.Email))
            {
                const string error = "Could not send email. Could not find email.";
                _sm.Popup_ErrorMessagePopup.Display(error);
                UnityEngine.Debug.LogError(error);
                return;
            }

            UrlOpener.Open("mailto:" + salesperson.Email);
        }

        private void OnButtonGoToChatClicked()
        {
            _sm.ChangeState(_sm.salespersonChatState, salesperson.Id);
        }

        private void OnButtonCallViaAppClicked()
        {
            // The call path runs only when the app is online, then only after camera and
            // microphone permission passes; StartCall runs on success and OnPermissionsFailed on
            // refusal.
            _sm.AppManager.ExecuteIfOnline(() =>
            {
                _sm.PermissionManager.CheckCallPermissions(StartCall, OnPermissionsFailed);
            });
        }

        private void StartCall()
        {
            // Checks run in order: teammate loaded, no call already running, account not archived,
            // no screen capture unless it is the app's own screensharing. The first check that
            // fails shows its message and stops.
            if (salesperson == null)
            {
                const string error = "Could not call via app. Could not find teammate.";
                _sm.Popup_ErrorMessagePopup.Display(error);
                UnityEngine.Debug.LogError(error);

                return;
            }

            if (DesktopCallState.IsOnCall)
            {
                const string error = "Could not call via app. You are already on a call.";
                _sm.Popup_ErrorMessagePopup.Display(error);
                UnityEngine.Debug.LogError(error);

                return;
            }
            
            if (salesperson.IsArchived)
            {
                _sm.GotIt_Popup.Open("The account of this user is deactivated. You can't call him");
                return;
            }

            if (IOSBroadcastBridge.CheckIfScreenIsCaptured() && !DesktopCallState.IsScreensharing)
            {
                _sm.GotIt_Popup.Open("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.");
                return;
            }
            
            // Any earlier request stops listening before being replaced, so updates for an old
            // request cannot change the screen.
            if (callRequest != null)
            {
                callRequest.StopListening();
                callRequest = null;
            }

            // Builds the request from the viewer's company id, own id, the callee's id and the
            // caller's full name.
            callRequest = new CallRequest(_sm.AuthManager.User.CompanyId,
                _sm.AuthManager.User.Id, salesperson.Id,
                _sm.AuthManager.User.FullName, null);

            // Listening starts only after the database write succeeds; if the write fails, the
            // field is cleared so no request is left pending.
            _sm.StartCoroutine(callRequest.AddOrUpdateDbWithTask(() =>
            {
                AppManager.SetLoadingScreen(false);

                // The callee is shown by full name, or by email when the name is blank; the
                // popup's button cancels the request.
                _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Display(false, false,
                    "Cancel call",
                    string.IsNullOrWhiteSpace(salesperson.FullName) ? salesperson.Email : salesperson.FullName,
                    OnButtonCancelCallViaAppClicked);
                // The lambda parameter hides the field, so after CancelCallViaAppRequest sets the
                // field to null, callRequest.Id below still reads the updated request.
                callRequest.GetAndListenForUpdates<CallRequest>(callRequest =>
                {
                    if (callRequest.Accepted)
                    {
                        _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
                        // Once accepted, the request is deleted and unwatched before switching to
                        // the call state, which receives the request id and true.
                        CancelCallViaAppRequest();

                        _sm.ChangeState(_sm.callState, callRequest.Id, true);
                    }

                    if (callRequest.Dismissed)
                    {
                        _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
                        CancelCallViaAppRequest();

                        _sm.Popup_ErrorMessagePopup.Display("You call was dismissed by the customer");
                    }
                }, (_) => { });
            }, (error) => { callRequest = null; }));
        }

        private void OnButtonCancelCallViaAppClicked()
        {
            CancelCallViaAppRequest();
        }

        /// <summary>
        /// Deletes the database entry, stops listening and clears the field; when nothing is
        /// pending it only hides the loading screen.
        /// </summary>
        private void CancelCallViaAppRequest()
        {
            if (callRequest != null)
            {
                _sm.StartCoroutine(callRequest.DeleteFromDbWithTask());
                callRequest.StopListening();
                callRequest = null;
            }

            AppManager.SetLoadingScreen(false);
        }
        private void OnPermissionsFailed()
        {
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings", "To join the video call, MelmeBex needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.", () => { }, OpenSettingsClicked);
        }

        private void OpenSettingsClicked()
        {
        }

        private void OnButtonArchiveClick()
        {
            // Archiving happens only through the confirmation popup's Archive button, which calls
            // ArchiveProfile.
            _sm.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false,
                "Cancel",
                "Archive",
                "Archive profile",
                "Are you sure you want to archive this profile?",
                null,
                ArchiveProfile,
                showCloseButton: true
            );
        }

        private void OnButtonRestoreClicked()
        {
            _sm.Popup_ConfirmationPopup_Title.Display(true, false,
                "Cancel",
                "Restore",
                "Are you sure you want to restore this profile?",
                null,
                RestoreProfile,
                showCloseButton: true
            );
        }

        private void ArchiveProfile()
        {
            // Uses salespersonId from the state parameters rather than the loaded user. The local
            // flag set next is what Display reads to choose between Archive and Restore.
            _sm.FirebaseFunctionsManager.ArchiveUserData(salespersonId, OnUserUpdateSuccessfully, OnUserUpdateFailure);
            salesperson.IsArchived = true;
        }

        private void RestoreProfile()
        {
            _sm.FirebaseFunctionsManager.RestoreUserData(salespersonId, OnUserUpdateSuccessfully, OnUserUpdateFailure);
            salesperson.IsArchived = false;
        }

        /// <summary>
        /// Redraws so the buttons match the new IsArchived value.
        /// </summary>
        private void OnUserUpdateSuccessfully()
        {
            App.AppManager.SetLoadingScreen(false);
            Display();
        }

        /// <summary>
        /// The error text from the update call is appended to the message shown to the user.
        /// </summary>
        private void OnUserUpdateFailure(string exception)
        {
            App.AppManager.SetLoadingScreen(false);
            _sm.Popup_ErrorMessagePopup.Display("Couldn't update user status: " + exception + ".");
        }
    }
}
