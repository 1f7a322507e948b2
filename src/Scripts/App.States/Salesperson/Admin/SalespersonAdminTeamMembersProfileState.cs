/*
 * Shows a teammate's profile, loaded by the user id passed as the first state parameter. It offers
 * contact actions and, for admins viewing someone else, archive and restore. Enter wires the
 * buttons and starts the fetch; the result lands in _salesperson, and Display fills the texts and
 * decides which buttons appear. Calling via the app writes a call request record and listens to it
 * until it is accepted or dismissed; at that point the request is deleted and the listener
 * stopped. Exit removes every listener Enter added.
 */
using App;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;
using Aldalix.FiniteStateMachine;

public class SalespersonAdminTeamMembersProfileState : State
{
    private AppStateMachine _sm;

    /// <summary>
    /// Null until the fetch returns and again after Clear; handlers that dereference it assume the
    /// profile has loaded.
    /// </summary>
    private User _salesperson;
    private string _salespersonId;
    /// <summary>
    /// The outgoing call request currently being listened to, or null.
    /// </summary>
    private CallRequest _callRequest;

    private bool _showBackButton;

    public SalespersonAdminTeamMembersProfileState(AppStateMachine stateMachine) : base("SalespersonAdminTeamMembersProfileState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        AppManager.SetLoadingScreen(true);

        _salespersonId = parameters[0].ToString();
        // The optional second parameter must be a bool when present; without it the back button is
        // shown.
        _showBackButton = parameters.Length >= 2 ? (bool)parameters[1] : true;

        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Canvas.enabled = true;
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_SeeClients.onClick.AddListener(OnButtonSeeClientsClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_UserType.onClick.AddListener(OnButtonUserTypeClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_GoToChat.onClick.AddListener(OnButtonGoToChatClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_CallViaApp.onClick.AddListener(OnButtonCallViaAppClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Email.onClick.AddListener(OnButtonSendEmailClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Phone.onClick.AddListener(OnButtonPhoneClicked);

        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive.onClick.AddListener(OnButtonArchiveClick);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore.onClick.AddListener(OnButtonRestoreClicked);

        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Back.gameObject.SetActive(_showBackButton);

        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Scrollbar.value = 1;

        User user = new User(_salespersonId);
        _sm.StartCoroutine(user.GetWithTask<User>((User user) =>
        {
            // A missing user shows an error and goes back; Display still runs and shows empty
            // texts for a null profile.
            if (user == null)
            {
                string error = "Could not find salesperson";
                Debug.LogError(error);
                _sm.Popup_ErrorMessagePopup.Display(error);
                _sm.Back();
            }

            _salesperson = user;

            Display();
            AppManager.SetLoadingScreen(false);
        },
        (string error) =>
        {
            _sm.Back();
        }));
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Canvas.enabled = false;
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_SeeClients.onClick.RemoveListener(OnButtonSeeClientsClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_UserType.onClick.RemoveListener(OnButtonUserTypeClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_GoToChat.onClick.RemoveListener(OnButtonGoToChatClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_CallViaApp.onClick.RemoveListener(OnButtonCallViaAppClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Email.onClick.RemoveListener(OnButtonSendEmailClicked);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Phone.onClick.RemoveListener(OnButtonPhoneClicked);

        // The communication panel is hidden on leaving; Display sets its visibility again on the
        // next visit.
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_GameObject_CommunicationPanel.SetActive(false);

        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive.onClick.RemoveListener(OnButtonArchiveClick);
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore.onClick.RemoveListener(OnButtonRestoreClicked);
    }

    public override bool Validate()
    {
        // Requires a first parameter that is a non-null string, so an id passed as any other type
        // is rejected. The optional second parameter is not checked here.
        if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
        {
            return false;
        }

        return true;
    }

    public override void Display()
    {
        base.Display();

        // Make sure you can't call yourself
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_GameObject_CommunicationPanel.SetActive(!_sm.AuthManager.User.Id.Equals(_salesperson?.Id));

        // Each text falls back to empty when no profile is loaded.
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonName.text = _salesperson != null ? _salesperson.FirstName + " " + _salesperson.LastName : "";
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonEmail.text = _salesperson != null ? _salesperson.Email : "";
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_SalespersonPhoneNumber.text = (_salesperson != null && _salesperson.PhoneNumber != null) ? _salesperson.PhoneNumber.ToString() : "";
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_UserType.text = _salesperson != null ? Enum.GetName(typeof(User.UserRoles), _salesperson.UserRole) : "";
        _sm.SalespersonViewsAdminTeamMembersProfileInformation_Text_JobTitle.text = _salesperson != null ? _salesperson.JobTitleOrDefault : "";

        // Archive and restore are hidden unless the viewer is an Admin looking at someone else.
        // Otherwise exactly one shows: Archive for an active account, Restore for an archived one.
        // With no profile loaded, the else branch leaves both buttons as they were.
        if (_sm.AuthManager.User.UserRole != User.UserRoles.Admin || _sm.AuthManager.User.Id.Equals(_salesperson?.Id))
        {
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive.gameObject.SetActive(false);
            _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore.gameObject.SetActive(false);
        }
        else
        {
            if (_salesperson != null)
            {
                _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Archive.gameObject.SetActive(!_salesperson.IsArchived);
            }
            if (_salesperson != null)
            {
                _sm.SalespersonViewsAdminTeamMembersProfileInformation_Button_Restore.gameObject.SetActive(_salesperson.IsArchived);
            }
        }
    }

    public override void Clear()
    {
        base.Clear();

        _salesperson = null;
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnButtonSendEmailClicked()
    {
        if (_salesperson == null || string.IsNullOrEmpty(_salesperson.Email))
        {
            string error = "Could not send email. Could not find email.";

            _sm.Popup_ErrorMessagePopup.Display(error);
            Debug.LogError(error);

            return;
        }

        // Opens the device's mail handler through a mailto URI.
        UrlOpener.Open("mailto:" + _salesperson.Email);
    }

    private void OnButtonPhoneClicked()
    {
        if (_salesperson == null || _salesperson.PhoneNumber == null)
        {
            string error = "Could not find phone number.";

            _sm.Popup_ErrorMessagePopup.Display(error);
            Debug.LogError(error);

            return;
        }

        // Dials using only the numerical form of the stored number, through a tel URI.
        UrlOpener.Open("tel://" + _salesperson.PhoneNumber.GetNumericalString());
    }

    private void OnButtonSeeClientsClicked()
    {
        // Passes _salesperson.Id, so this button assumes the profile has loaded; the chat button
        // below does the same.
        _sm.ChangeState(_sm.salespersonTeamMemberAdminClientsState, _salesperson.Id);
    }

    private void OnButtonUserTypeClicked()
    {
    }

    private void OnButtonGoToChatClicked()
    {
        _sm.ChangeState(_sm.salespersonChatState, _salesperson.Id);
    }

    private void OnButtonCallViaAppClicked()
    {
        // The permission check starts only when online; granted permissions lead to StartCall,
        // refused ones to the settings prompt.
        _sm.AppManager.ExecuteIfOnline(() =>
        {
            _sm.PermissionManager.CheckCallPermissions(StartCall, OnPermissionsFailed);
        });
    }

    private void StartCall()
    {
        // Guards run in order: no teammate, a call already in progress, an archived account, then
        // iOS screen capture that is not this app's own screen sharing. Each guard stops the call
        // with a message.
        if (_salesperson == null)
        {
            string error = "Could not call via app. Could not find teammate.";
            _sm.Popup_ErrorMessagePopup.Display(error);

            Debug.LogError(error);
            return;
        }

        if (CallState.IsOnCall)
        {
            string error = "Could not call via app. You are already on a call.";
            _sm.Popup_ErrorMessagePopup.Display(error);

            Debug.LogError(error);
            return;
        }

        if (_salesperson.IsArchived)
        {
            _sm.GotIt_Popup.Open("The account of this user is deactivated. You can't call him");
            return;
        }

        if (IOSBroadcastBridge.CheckIfScreenIsCaptured() && !CallState.IsScreensharing)
        {
            _sm.GotIt_Popup.Open("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.");

            return;
        }

        // Any previous request stops listening before it is replaced, so its updates no longer
        // reach this state.
        if (_callRequest != null)
        {
            _callRequest.StopListening();
            _callRequest = null;
        }

        // The record holds the company id, the caller's id, the callee's id and the caller's full
        // name.
        _callRequest = new CallRequest(_sm.AuthManager.User.CompanyId, _sm.AuthManager.User.Id, _salesperson.Id, _sm.AuthManager.User.FullName);

        _sm.StartCoroutine(_callRequest.AddOrUpdateDbWithTask(() =>
        {
            AppManager.SetLoadingScreen(false);
            // The popup shows the callee's full name, or the email when the name is blank; its
            // cancel button removes the request.
            _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Display(false, false, "Cancel call", string.IsNullOrWhiteSpace(_salesperson.FullName) ? _salesperson.Email : _salesperson.FullName, OnButtonCancelCallViaAppClicked);

            _callRequest.GetAndListenForUpdates<CallRequest>((callRequest) =>
            {
                // Accepted and Dismissed are checked separately on each update. On acceptance the
                // request is cleaned up before the call state starts, using the id from the update
                // object because _callRequest is already cleared by then.
                if (callRequest.Accepted)
                {
                    _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
                    CancelCallViaAppRequest();
                    _sm.ChangeState(_sm.callState, callRequest.Id, true);
                }
                if (callRequest.Dismissed)
                {
                    _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
                    CancelCallViaAppRequest();
                    _sm.Popup_ErrorMessagePopup.Display("You call was dismissed by the customer");
                }
            }, (error) =>
            {
            });
        },
        (error) =>
        {
            // A failed save leaves no request to listen to or cancel.
            _callRequest = null;
        }));
    }

    private void OnButtonCancelCallViaAppClicked()
    {
        CancelCallViaAppRequest();
    }

    void CancelCallViaAppRequest()
	{
        // Deletes the record, stops listening and forgets the request when one is pending; the
        // loading screen is hidden in either case.
        if (_callRequest != null)
        {
            _sm.StartCoroutine(_callRequest.DeleteFromDbWithTask());
            _callRequest.StopListening();
            _callRequest = null;
        }

        AppManager.SetLoadingScreen(false);
    }

    private void OnPermissionsFailed()
    {
        // Cancel does nothing, and Settings calls OpenSettingsClicked.
        _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings", "To join the video call, AxioAR needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.", () => { }, OpenSettingsClicked);
    }

    private void OpenSettingsClicked()
    {
    }

    private void OnButtonArchiveClick()
    {
        // Confirming calls ArchiveProfile, and the cancel action is null.
        _sm.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false, "Cancel",
                       "Archive",
                       "Are you sure you want to archive this profile?",
                       null,
                       ArchiveProfile, true);
    }

    private void OnButtonRestoreClicked()
    {
        _sm.Popup_ConfirmationPopup_Title.Display(true, false, "Cancel",
                      "Restore",
                      "Are you sure you want to restore this profile?",
                      null,
                      RestoreProfile, true);
    }

    private void ArchiveProfile()
    {
        // Uses the id from the state parameters and sets the local flag right away, so the Display
        // after success shows Restore instead of Archive.
        _sm.FirebaseFunctionsManager.ArchiveUserData(_salespersonId, OnUserUpdateSuccessfully, OnUserUpdateFailure, true);
        _salesperson.IsArchived = true;
    }

    private void RestoreProfile()
    {
        // Mirrors ArchiveProfile: after success, Display shows Archive again.
        _sm.FirebaseFunctionsManager.RestoreUserData(_salespersonId, OnUserUpdateSuccessfully, OnUserUpdateFailure, true);
        _salesperson.IsArchived = false;
    }

    private void OnUserUpdateSuccessfully()
    {

        AppManager.SetLoadingScreen(false);
        // Re-running Display brings the archive and restore buttons in line with the updated flag.
        Display();
    }

    void OnUserUpdateFailure(string exception)
    {
        AppManager.SetLoadingScreen(false);
        // The error text is placed inside the message, for example "Couldn't update user status:
        // timeout."
        _sm.Popup_ErrorMessagePopup.Display("Couldn't update user status: " + exception + ".");
    }

}
