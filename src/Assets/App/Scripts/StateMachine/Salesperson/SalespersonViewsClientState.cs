/*
 * Shows a salesperson one customer's profile. It fetches the customer by the id passed on entry,
 * then fetches that customer's projects and shared files in two waves, and only after both waves
 * finish does it fill the labels and hide the loading screen. Button listeners are attached in
 * Enter and detached in Exit, and the pending loads run through UniTaskUtility and coroutines on
 * the state machine, which Exit stops. From here the salesperson can open projects, files or chat,
 * email or text the customer, archive or restore the profile, or place an in-app call that waits
 * for the customer's answer to a call request record.
 */
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;
using App;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using TMPro;
using Cysharp.Threading.Tasks;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Assertions;

/// <summary>
/// State of the app state machine for the customer profile screen. It expects a customer id string
/// and an optional bool for the back button as parameters, and Validate checks them.
/// </summary>
public class SalespersonClientProfileState : State
{
    AppStateMachine _sm;

    string _customerId;
    /// <summary>
    /// Null after Clear until the customer fetch succeeds; Display and the button handlers read it.
    /// </summary>
    User _customer;

    bool _showBackButton;

    /// <summary>
    /// Set by any failed file or project query in either wave. It is checked once, when all loads
    /// finish, and a true value sends the user back.
    /// </summary>
    bool _failedToGetProjectsAndFiles;

    /// <summary>
    /// Filled by the project queries and then read by the second wave, which fetches files per
    /// project. Queries append to both lists, so Clear must empty them before the next visit.
    /// </summary>
    List<Project> _projects = new List<Project>();
    List<SharedFile> _sharedFiles = new List<SharedFile>();

    /// <summary>
    /// The outgoing call request being listened to. At most one is kept; StartCall replaces it and
    /// CancelCallViaAppRequest drops it.
    /// </summary>
    CallRequest _callRequest;

    public SalespersonClientProfileState(AppStateMachine stateMachine) : base(nameof(SalespersonClientProfileState), stateMachine) { _sm = stateMachine; }

    public override void Enter()
    {
        base.Enter();
        // The loading screen stays up through the whole fetch chain and is lowered in
        // OnGetAllProjectsAndFilesSuccess.
        AppManager.SetLoadingScreen(true);

        _customerId = parameters[0].ToString();
        // If the second parameter is missing, the back button is shown.
        _showBackButton = parameters.Length > 1 ? (bool)parameters[1] : true;

        _failedToGetProjectsAndFiles = false;

        // A hidden back button is honoured only while on a call; outside a call it is forced on.
        if (!_showBackButton && !CallState.IsOnCall)
            _showBackButton = true;

        _sm.SalespersonViewsClientsProfileInformation_Canvas.enabled = true;
        // Each AddListener here has a matching RemoveListener in Exit. Adding one without the
        // other would make the handler fire more than once after the state is re-entered.
        _sm.SalespersonViewsClients_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsClients_Button_Projects.onClick.AddListener(OnButtonProjectsClicked);
        _sm.SalespersonViewsClients_Button_FilesShared.onClick.AddListener(OnButtonFilesSharedClicked);
        _sm.SalespersonViewsClients_Button_CallViaApp.onClick.AddListener(OnButtonCallViaAppClicked);
        _sm.SalespersonViewsClients_Button_SendEmail.onClick.AddListener(OnButtonSendEmailClicked);
        _sm.SalespersonViewsClients_Button_SendTextMessage.onClick.AddListener(OnButtonSendMessageTextClicked);
        _sm.SalespersonViewsClients_Button_GoToChat.onClick.AddListener(OnButtonGoToChatClicked);

        _sm.SalespersonViewsClients_Button_Back.gameObject.SetActive(_showBackButton);

        _sm.SalespersonViewsClients_Button_Archive.onClick.AddListener(OnButtonArchiveClick);
        _sm.SalespersonViewsClients_Button_Restore.onClick.AddListener(OnButtonRestoreClicked);

        // This is reset before the customer loads; Display later sets interactivity from the
        // archive status and the association.
        _sm.SalespersonViewsClients_Button_GoToChat.interactable = true;
        _sm.SalespersonViewsClients_Scrollbar.value = 1;

        User user = new User(_customerId);
        // Starts the load chain. On success the customer is stored and GetProjectsAndFiles runs;
        // on failure the user goes back.
        _sm.StartCoroutine(user.GetWithTask<User>(OnGetCustomerSuccess, OnGetCustomerFailure));
    }

    public override void Exit()
    {
        // Stops the tracked UniTask loads and, further down, all coroutines on the state machine,
        // so that late callbacks from this visit do not run after leaving.
        UniTaskUtility.StopRun(_sm);
        base.Exit();

        _sm.SalespersonViewsClientsProfileInformation_Canvas.enabled = false;
        _sm.SalespersonViewsClients_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsClients_Button_Projects.onClick.RemoveListener(OnButtonProjectsClicked);
        _sm.SalespersonViewsClients_Button_FilesShared.onClick.RemoveListener(OnButtonFilesSharedClicked);
        _sm.SalespersonViewsClients_Button_CallViaApp.onClick.RemoveListener(OnButtonCallViaAppClicked);
        _sm.SalespersonViewsClients_Button_SendEmail.onClick.RemoveListener(OnButtonSendEmailClicked);
        _sm.SalespersonViewsClients_Button_SendTextMessage.onClick.RemoveListener(OnButtonSendMessageTextClicked);
        _sm.SalespersonViewsClients_Button_GoToChat.onClick.RemoveListener(OnButtonGoToChatClicked);

        _sm.SalespersonViewsClients_Button_Archive.onClick.RemoveListener(OnButtonArchiveClick);
        _sm.SalespersonViewsClients_Button_Restore.onClick.RemoveListener(OnButtonRestoreClicked);

        _sm.StopAllCoroutines();
    }

    public override bool Validate()
    {
        // The customer id must be a non-null string.
        if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
            return false;

        // Only when exactly two parameters are given is the second checked to be a non-null bool.
        if (parameters.Length == 2)
        {
            if (parameters[1] == null || parameters[1].GetType() != typeof(bool))
                return false;
        }

        return true;
    }

    public override void Display()
    {
        base.Display();

        // True when the customer is assigned to the signed-in user; calling and chatting need this
        // and an unarchived profile. While no customer is loaded, all four buttons below keep
        // their current state.
        bool isAssociatedToClient = _customer != null && _customer.AssociatedUserId.Equals(_sm.AuthManager.User.Id);

        // Archive and Restore are set as opposites, so only the one matching the current archive
        // flag is visible.
        if (_customer != null)
            _sm.SalespersonViewsClients_Button_Archive.gameObject.SetActive(!_customer.IsArchived);

        if (_customer != null)
            _sm.SalespersonViewsClients_Button_Restore.gameObject.SetActive(_customer.IsArchived);

        if (_customer != null)
        {
            if (_customer.IsArchived || !isAssociatedToClient)
            {
                _sm.SalespersonViewsClients_Button_CallViaApp.interactable = false;
            }
            else
            {
                _sm.SalespersonViewsClients_Button_CallViaApp.interactable = true;
            }
        }

        if (_customer != null)
        {
            if (_customer.IsArchived || !isAssociatedToClient)
            {
                _sm.SalespersonViewsClients_Button_GoToChat.interactable = false;
            }
            else
            {
                _sm.SalespersonViewsClients_Button_GoToChat.interactable = true;
            }
        }

        // These counts are read after the deduplication in OnGetAllProjectsAndFilesSuccess, so the
        // file count shows unique, unarchived files.
        _sm.SalespersonViewsClients_Text_ProjectCount.text = _projects != null ? _projects.Count.ToString() : "0";
        _sm.SalespersonViewsClients_Text_FilesCount.text = _sharedFiles != null ? _sharedFiles.Count.ToString() : "0";

        _sm.SalespersonViewsClients_Text_ClientName.text = _customer != null ? _customer.FirstName + " " + _customer.LastName : "";
        _sm.SalespersonViewsClients_Text_CustomerEmail.text = _customer != null ? _customer.Email : "";

        _sm.SalespersonViewsClients_Text_CustomerPhoneNumber.text = _customer != null && _customer.PhoneNumber != null ? _customer.PhoneNumber.ToString() : "";
    }

    public override void Clear()
    {
        base.Clear();

        // Emptying the lists matters because the query callbacks append rather than replace.
        _customer = null;
        _projects.Clear();
        _sharedFiles.Clear();
    }

    void OnButtonBackClicked()
    {
        _sm.Back();
    }

    void OnButtonProjectsClicked()
    {
        _sm.ChangeState(_sm.salespersonClientProjectsState, _customer.Id);
    }

    void OnButtonFilesSharedClicked()
    {
        _sm.ChangeState(_sm.salespersonCustomerFilesState, _customer.Id);
    }

    void OnButtonCallViaAppClicked()
    {
        // The permission check runs only when online. If it passes, StartCall runs; if it is
        // refused, the settings prompt is shown.
        _sm.AppManager.ExecuteIfOnline(() =>
        {
            _sm.PermissionManager.CheckCallPermissions(StartCall, OnPermissionsFailed);
        });
    }

    private void StartCall()
    {
        if (_customer == null)
        {
            string msg = "Could not call via app. Could not find customer.";
            _sm.Popup_ErrorMessagePopup.Display(msg);
            Debug.LogError(msg);
            return;
        }

        if (CallState.IsOnCall)
        {
            string msg = "Could not call via app. You are already on a call.";
            _sm.Popup_ErrorMessagePopup.Display(msg);
            Debug.LogError(msg);
            return;
        }

        // While the screen is being captured, a new call is refused unless the call is already
        // screensharing.
        if (IOSBroadcastBridge.CheckIfScreenIsCaptured())
        {
            if (!CallState.IsScreensharing)
            {
                _sm.GotIt_Popup.Open("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.");
                return;
            }
        }

        // A leftover request from an earlier attempt stops listening and is dropped, so only one
        // listener is active.
        if (_callRequest != null)
        {
            _callRequest.StopListening();
            _callRequest = null;
        }

        // The request carries the caller's company id, the caller's id, the customer's id and the
        // caller's full name.
        _callRequest = new CallRequest(_sm.AuthManager.User.CompanyId, _sm.AuthManager.User.Id, _customer.Id, _sm.AuthManager.User.FullName);

        // Once the request is written, this shows the cancel popup and listens for the customer's
        // answer. If the write fails, the request is dropped and no popup appears.
        _sm.StartCoroutine(_callRequest.AddOrUpdateDbWithTask(
            () =>
            {
                AppManager.SetLoadingScreen(false);

                // The popup label falls back to the customer's email when the full name is blank.
                _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Display(false, false, "Cancel call", string.IsNullOrWhiteSpace(_customer.FullName) ? _customer.Email : _customer.FullName, OnButtonCancelCallViaAppClicked, null, false);

                _callRequest.GetAndListenForUpdates<CallRequest>((CallRequest callRequest) =>
                {
                    // On accept, the popup is closed and the request is deleted and unsubscribed
                    // before switching to the call state. The call state receives the request id
                    // from this update, plus true.
                    if (callRequest.Accepted)
                    {
                        _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
                        CancelCallViaAppRequest();

                        _sm.ChangeState(_sm.callState, callRequest.Id, true);
                    }

                    // On dismissal, the same cleanup runs and then an error message is shown.
                    if (callRequest.Dismissed)
                    {
                        _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
                        CancelCallViaAppRequest();

                        _sm.Popup_ErrorMessagePopup.Display("You call was dismissed by the customer");
                    }
                },
                (string error) =>
                {

                });
            },
            (string error) =>
            {
                _callRequest = null;
            }
        ));
    }

    private void OnButtonCancelCallViaAppClicked()
    {
        CancelCallViaAppRequest();
    }

    private void CancelCallViaAppRequest()
    {
        // Starts deleting the stored request, stops listening for its updates and forgets it. A
        // second call finds null and only lowers the loading screen.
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
        // Shown when call permissions are refused. The cancel action does nothing, and the
        // settings action goes to OpenSettingsClicked.
        _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings", "To join the video call, AxioAR needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.", () => { }, OpenSettingsClicked, false);
    }

    private void OpenSettingsClicked()
    {
    }

    void OnButtonSendEmailClicked()
    {
        if (_customer == null || string.IsNullOrEmpty(_customer.Email))
        {
            string msg = "Could not send email. Could not find email.";
            _sm.Popup_ErrorMessagePopup.Display(msg);
            Debug.LogError(msg);
            return;
        }

        // Opens a mailto URI so the device composes an email to the customer.
        UrlOpener.Open("mailto:" + _customer.Email);
    }

    void OnButtonSendMessageTextClicked()
    {
        if (_customer == null || _customer.PhoneNumber == null)
        {
            string msg = "Could not find phone number.";
            _sm.Popup_ErrorMessagePopup.Display(msg);
            Debug.LogError(msg);
            return;
        }

        // The sms URI is built from the numeric form of the phone number.
        UrlOpener.Open("sms:" + _customer.PhoneNumber.GetNumericalString());
    }

    void OnButtonGoToChatClicked()
    {
        _sm.ChangeState(_sm.salespersonChatState, _customer.Id);
    }

    void OnButtonArchiveClick()
    {
        // Archiving happens only after confirmation, through ArchiveClient.
        _sm.Popup_ConfirmationPopup_Title_ColorsReverted.Display(true, false, "Cancel", "Archive", "Are you sure you want to archive this profile?", null, ArchiveClient, true);
    }

    void OnButtonRestoreClicked()
    {
        _sm.Popup_ConfirmationPopup_Title.Display(true, false, "Cancel", "Restore", "Are you sure you want to restore this profile?", null, RestoreClient, true);
    }

    void OnGetCustomerSuccess(User customer)
    {
        _customer = customer;

        // Projects and files are fetched only once the customer is known, because the queries need
        // its id and company id.
        GetProjectsAndFiles();
    }

    void GetProjectsAndFiles()
    {
        Project project = new Project();

        SharedFile sharedFile = new SharedFile();
        // Files are queried twice, by owner and by collaborator, so one file can arrive from both
        // queries.
        UniTaskUtility.AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, _customer.Id, "OwnerId"));

        UniTaskUtility.AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, _customer.Id, "CollaboratorId"));

        // Fetches projects where this customer is the customer within its company; the next query
        // fetches company projects that list the customer among Contributors. A project matching
        // both arrives twice.
        UniTaskUtility.AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure, new Dictionary<string, string> { { "CustomerId", _customer.Id }, { "CompanyId", _customer.CompanyId } }, null, true, false));

        UniTaskUtility.AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure, new Dictionary<string, string> { { "CompanyId", _customer.CompanyId } }, new Dictionary<string, string> { { "Contributors", _customer.Id } }, true, true));

        // When these four queries finish, the second wave starts. It has to wait because it
        // iterates _projects.
        UniTaskUtility.WaitAllInParallel(_sm, GetSharedFilesFromProjects).Forget();
    }

    void OnGetCustomerFailure(string error)
    {
        _sm.Back();
    }

    void OnGetProjects(List<Project> foundProjects)
    {
        // A null or empty result adds nothing; results accumulate across queries.
        if (foundProjects == null || foundProjects.Count < 1)
            return;

        _projects.AddRange(foundProjects);
    }

    void OnGotFilesSuccess(List<SharedFile> sharedFiles)
    {
        // Appends without checking for duplicates; duplicates are removed once every load has
        // finished.
        foreach (SharedFile sharedFile in sharedFiles)
        {
            _sharedFiles.Add(sharedFile);
        }
    }

    void OnGotFilesFailure(string error)
    {
        _failedToGetProjectsAndFiles = true;
    }

    void GetSharedFilesFromProjects()
    {
        _sm.StartCoroutine(GetSharedFilesFromProjectsCor());
    }

    IEnumerator GetSharedFilesFromProjectsCor()
    {
        yield return null;

        // One file query per project id. A project listed twice is queried twice, and the final
        // grouping absorbs the repeated files.
        foreach (Project project in _projects)
        {
            SharedFile sharedFile = new SharedFile();
            UniTaskUtility.AddToList(sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGotFilesFailure, project.Id, "ProjectId"));
        }

        UniTaskUtility.WaitAllInParallel(_sm, OnGetAllProjectsAndFilesSuccess).Forget();
    }

    void OnGetAllProjectsAndFilesSuccess()
    {
        // A single failed query in either wave discards the whole result and goes back.
        if (_failedToGetProjectsAndFiles)
        {
            _sm.Back();
            return;
        }

        // Remove any potential archived files and duplicates caused by multiple calls to the db with same search parameters.
        _sharedFiles =
        _sharedFiles
            .Where(x => x.IsArchived == false)
            .GroupBy(x => x.Id)
            .Select(g => g.First())
            .ToList();

        // Example: file F found both by OwnerId and through its project's ProjectId gives two
        // entries with the same Id. Grouping keeps the first, so Display shows 1 file. An archived
        // file is dropped before grouping.
        Display();

        AppManager.SetLoadingScreen(false);
    }

    void OnGetProjectsFailure(string error)
    {
        _failedToGetProjectsAndFiles = true;
    }

    void ArchiveClient()
    {
        // Asks the server function to archive by _customerId. The local flag is set right away, so
        // when the success callback runs Display, Restore is shown.
        _sm.FirebaseFunctionsManager.ArchiveUserData(_customerId,
            OnClientUpdateSuccessfully,
            OnClientUpdateFailure,
            true
            );

        _customer.IsArchived = true;
    }

    void RestoreClient()
    {
        // Same pattern as ArchiveClient. The local flag is cleared immediately and shown by
        // Display on success.
        _sm.FirebaseFunctionsManager.RestoreUserData(_customerId,
            OnClientUpdateSuccessfully,
            OnClientUpdateFailure,
            true
            );

        _customer.IsArchived = false;
    }

    void OnClientUpdateSuccessfully()
    {
        // Lowers the loading screen and redraws the buttons with the locally updated archive flag.
        AppManager.SetLoadingScreen(false);
        Display();
    }

    void OnClientUpdateFailure(string exception)
    {
        // On failure, only an error popup is shown; Display is not run again.
        AppManager.SetLoadingScreen(false);

        _sm.Popup_ErrorMessagePopup.Display($"Couldn't update user status: {exception}.");
    }
}
