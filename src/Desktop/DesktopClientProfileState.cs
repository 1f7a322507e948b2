/*
 * Shows one client's profile page inside the desktop state machine and lets the signed-in user act
 * on that client. Enter reads the customer id and two flags from the state parameters, wires the
 * page's listeners and starts a chain of fetches. The chain loads the customer, then the
 * associated user, then the customer's shared files and projects in parallel, then the files of
 * each project found. Only after the last parallel wait are the files deduplicated, Display run
 * and the tabs reset, which hides the loading screen. A failed fetch sets a shared flag and sends
 * the machine Back. Exit removes every listener added in Enter and stops pending coroutines and
 * task runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using Cysharp.Threading.Tasks;
using App;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopClientProfileState: State
	{
        private DesktopStateMachine _sm;

        /// <summary>
        /// Taken from parameters[0]. It keys the customer fetch, the owner and collaborator file
        /// queries, and the archive and restore calls.
        /// </summary>
        string _customerId;
        User _customer;
        /// <summary>
        /// Fetched by the customer's AssociatedUserId. Its name fills the assigned person text.
        /// </summary>
        User _associatedUser;
        /// <summary>
        /// Several async callbacks append to this list and to _sharedFiles. GetAllRequiredData
        /// clears both before each load, so entering again doesn't stack results.
        /// </summary>
        List<Project> _projects = new List<Project>();
        List<SharedFile> _sharedFiles = new List<SharedFile>();
        bool _showBackButton;
        bool _enteredFromAdminPanel;
        CallRequest _callRequest;

        /// <summary>
        /// Set by any failure callback and reset at the start of each load. OnGotAllFilesSuccess
        /// checks it and leaves the page rather than show partial data.
        /// </summary>
        bool _failedToGetProjectsAndFiles;

        public DesktopClientProfileState(DesktopStateMachine stateMachine) : base("DesktopClientProfileState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
		{
			base.Enter();

            AppManager.SetLoadingScreen(true);

            // Validate requires parameters[0] to be a string. For example, parameters ["abc"]
            // gives id "abc" with the back button shown and the assigned person button hidden; a
            // null third parameter counts as false.
            _customerId = parameters[0].ToString();
            _showBackButton = parameters.Length >= 2 ? (bool)parameters[1] : true;
            _enteredFromAdminPanel = parameters.Length >= 3 && parameters[2] != null && (bool)parameters[2];
            _sm.SideMenu.ShowMenu(true);
            _sm.SalespersonViewsClientsProfileInformation_Canvas.enabled = true;
            // Each AddListener here has a matching RemoveListener in Exit. Without that pairing,
            // entering the state again would add a second handler and every click would fire
            // twice.
            _sm.SalespersonViewsClients_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsClients_Toggle_GeneralInformation.onValueChanged.AddListener(OnGeneralInformationClicked);
            _sm.SalespersonViewsClients_Toggle_Projects.onValueChanged.AddListener(OnProjectsClicked);
            _sm.SalespersonViewsClients_Toggle_FilesShared.onValueChanged.AddListener(OnFilesSharedClicked);
            _sm.SalespersonViewsClients_Button_CallViaApp.onClick.AddListener(OnButtonCallViaAppClicked);
            _sm.SalespersonViewsClients_Button_SendEmail.onClick.AddListener(OnButtonSendEmailClicked);
            _sm.SalespersonViewsClients_Button_GoToChat.onClick.AddListener(OnButtonGoToChatClicked);
            _sm.SalespersonViewsClients_Button_Back.gameObject.SetActive(_showBackButton);
            _sm.SalespersonViewsClients_Button_Archive.onClick.AddListener(OnButtonArchiveClick);
            _sm.SalespersonViewsClients_Button_Restore.onClick.AddListener(OnButtonRestoreClicked);
            _sm.SalespersonViewsClients_Button_AssignedPerson.gameObject.SetActive(_enteredFromAdminPanel);
            _sm.SalespersonViewsClients_Button_AssignedPerson.onClick.AddListener(OnButtonAssignedTeamMemberClicked);

			// Empties both scrollers so rows from a previously viewed client aren't visible while
			// the new data loads.
			_sm.SalespersonClientProjectsScroller_Scroller_Controller.SetList(null);
            _sm.SalespersonViewsCustomerFiles_Scroller_Controller.SetList((List<SharedFile>)null, (Project)null, null);

            GetAllRequiredData();
        }


        public override void Exit()
        {
            UniTaskUtility.StopRun(_sm);
            base.Exit();
            _sm.SalespersonViewsClientsProfileInformation_Canvas.enabled = false;
            _sm.SalespersonViewsClients_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsClients_Toggle_GeneralInformation.onValueChanged.RemoveListener(OnGeneralInformationClicked);
            _sm.SalespersonViewsClients_Toggle_Projects.onValueChanged.RemoveListener(OnProjectsClicked);
            _sm.SalespersonViewsClients_Toggle_FilesShared.onValueChanged.RemoveListener(OnFilesSharedClicked);
            _sm.SalespersonViewsClients_Button_CallViaApp.onClick.RemoveListener(OnButtonCallViaAppClicked);
            _sm.SalespersonViewsClients_Button_SendEmail.onClick.RemoveListener(OnButtonSendEmailClicked);
            _sm.SalespersonViewsClients_Button_GoToChat.onClick.RemoveListener(OnButtonGoToChatClicked);
            _sm.SalespersonViewsClients_Button_Archive.onClick.RemoveListener(OnButtonArchiveClick);
            _sm.SalespersonViewsClients_Button_Restore.onClick.RemoveListener(OnButtonRestoreClicked);
            _sm.SalespersonViewsClients_Button_AssignedPerson.onClick.RemoveListener(OnButtonAssignedTeamMemberClicked);

            // The fetch coroutines are started on _sm, so this stops them and late callbacks can't
            // fill the page after leaving. It also stops any other coroutine running on _sm.
            _sm.StopAllCoroutines();
            UniTaskUtility.StopRun(_sm);

            _sm.SalespersonClientProjectsScroller_Scroller_Controller.SetList(null);
            _sm.SalespersonViewsCustomerFiles_Scroller_Controller.SetList((List<SharedFile>)null, (Project)null, null);
        }

        /// <summary>
        /// The first parameter must be a non-null string. The second is checked to be a bool only
        /// when exactly two parameters are passed. With three or more parameters only the first is
        /// checked here.
        /// </summary>
        public override bool Validate()
        {
            if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
            {
                return false;
            }
            if (parameters.Length == 2)
            {
                if (parameters[1] == null || parameters[1].GetType() != typeof(bool))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null _customer leaves the archive, restore, call and chat buttons as they were and
        /// blanks the text fields.
        /// </summary>
        public override void Display()
        {
            base.Display();

            if (_customer != null)
            {
                _sm.SalespersonViewsClients_Button_Archive.gameObject.SetActive(!_customer.IsArchived);
            }

            if (_customer != null)
            {
                _sm.SalespersonViewsClients_Button_Restore.gameObject.SetActive(_customer.IsArchived);
            }

            if (_customer != null)
            {
                // Call and chat are enabled only for the customer's associated user, and only
                // while the customer isn't archived. For example, if the signed-in id is "u1",
                // AssociatedUserId is "u1" and IsArchived is true, both buttons are disabled.
                _sm.SalespersonViewsClients_Button_CallViaApp.interactable = !_customer.IsArchived && _sm.AuthManager.User.Id.Equals(_customer.AssociatedUserId);
            }

            if (_customer != null)
            {
                _sm.SalespersonViewsClients_Button_GoToChat.interactable = !_customer.IsArchived && _sm.AuthManager.User.Id.Equals(_customer.AssociatedUserId);
            }

            // Display is called after deduplication, so the file count matches the list the files
            // tab shows.
            _sm.SalespersonViewsClients_Text_ProjectCount.text = _projects.Count.ToString();
            _sm.SalespersonViewsClients_Text_FilesCount.text = _sharedFiles.Count.ToString();
            _sm.SalespersonViewsClients_Text_ClientName.text = _customer != null ? _customer.FullNameOrEmail : "";
            _sm.SalespersonViewsClients_Text_CustomerEmail.text = _customer != null ? _customer.Email : "";
            _sm.SalespersonViewsClients_Text_CustomerPhoneNumber.text = _customer != null && _customer.PhoneNumber != null ? _customer.PhoneNumber.ToString() : "";
            _sm.SalespersonViewsClients_Text_AssignedPerson.text = _associatedUser != null ? _associatedUser.FullNameOrEmail : "";
        }

        /// <summary>
        /// Resets the customer and both lists; _associatedUser and _customerId stay until the next
        /// Enter overwrites them.
        /// </summary>
        public override void Clear()
        {
            base.Clear();
            _customer = null;
            _projects.Clear();
            _sharedFiles.Clear();
        }

        void GetAllRequiredData()
        {
            _failedToGetProjectsAndFiles = false;
            _sharedFiles.Clear();
            _projects.Clear();
            // Running the coroutine on _sm lets Exit's StopAllCoroutines halt the chain.
            _sm.StartCoroutine(GetClientCor());
        }

        IEnumerator GetClientCor()
        {
            // Stops any earlier task run, then waits a quarter second before requesting the
            // customer.
            UniTaskUtility.StopRun(_sm);

            yield return new WaitForSeconds(.25f);
            // The loading screen is already on from Enter. ResetPanelsCor or OnGetCustomerFailure
            // turns it off.
            _sm.StartCoroutine(
                new User(_customerId).GetWithTask<User>(OnGetCustomerSuccess, OnGetCustomerFailure, showLoadingScreen: false)
            );
        }

        void OnGetCustomerSuccess(User customer)
        {
            _customer = customer;

            // This fetch shares OnGetCustomerFailure, so a failure at either step leaves the page
            // at once.
            _sm.StartCoroutine(
                new User(customer.AssociatedUserId).GetWithTask<User>(OnGetSalesSuccess, OnGetCustomerFailure, showLoadingScreen: false)
            );
        }

        void OnGetSalesSuccess(User associatedUser)
        {
            _associatedUser = associatedUser;

            // These empty instances serve only as the objects the query methods are called on.
            SharedFile _sharedFile = new SharedFile();
            Project project = new Project();

            // Adds all the shared files when the client is the owner or when the shared file was shared with him
            UniTaskUtility.AddToList(_sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGetProjectsFailure, _customerId, "OwnerId"));
            // A file the customer both owns and collaborates on can come back from both queries.
            // The grouping in OnGotAllFilesSuccess collapses such repeats.
            UniTaskUtility.AddToList(_sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGetProjectsFailure, _customerId, "CollaboratorId"));

            // Adds all the projects where the client is involved
            UniTaskUtility.AddToList(project.GetAllWithTask<Project>(
                OnGetProjects, OnGetProjectsFailure,
                new Dictionary<string, string>
                {
                    { "CustomerId", _customer.Id },
                    { "CompanyId", _customer.CompanyId }
                }, null, true
            ));

            // Matches company projects whose Contributors contain the customer id. Results from
            // both project queries go to OnGetProjects, which appends them.
            UniTaskUtility.AddToList(project.GetAllWithTask<Project>(
                OnGetProjects, OnGetProjectsFailure,
                new Dictionary<string, string>
                {
                    { "CompanyId", _customer.CompanyId }
                },
                new Dictionary<string, string>
                {
                    { "Contributors", _customer.Id }
                }
            , true, true));

            // Waits for the four queued tasks and then calls GetSharedFilesFromProjects. Project
            // files are fetched in this second round because they need _projects to be complete
            // first.
            UniTaskUtility.WaitAllInParallel(_sm, GetSharedFilesFromProjects).Forget();
        }

        void OnGetProjects(List<Project> foundProjects)
        {
            // A null or empty result adds nothing.
            if (foundProjects == null || foundProjects.Count < 1) return;
            _projects.AddRange(foundProjects);
        }

        void OnGotFilesSuccess(List<SharedFile> sharedFiles)
        {
            // Appends in callback order; OnGotAllFilesSuccess later sorts the list.
            foreach (SharedFile sharedFile in sharedFiles)
            {
                _sharedFiles.Add(sharedFile);
            }
        }

        void GetSharedFilesFromProjects()
        {
            _sm.StartCoroutine(GetSharedFilesFromProjectsCor());
        }

        IEnumerator GetSharedFilesFromProjectsCor()
        {
            UniTaskUtility.StopRun(_sm);

            yield return new WaitForSeconds(.25f);
            // Queues one file query per project and then does a single parallel wait. That wait
            // ends the chain in OnGotAllFilesSuccess.
            foreach (Project project in _projects)
            { // Adds all the shared files from the projects created by the client
                SharedFile _sharedFile = new SharedFile();
                UniTaskUtility.AddToList(_sharedFile.GetAllWithTask<SharedFile>(OnGotFilesSuccess, OnGetProjectsFailure, project.Id, "ProjectId"));
            }

            UniTaskUtility.WaitAllInParallel(_sm, OnGotAllFilesSuccess).Forget();
        }

        /// <summary>
        /// Doesn't leave right away. The flag is acted on once every parallel fetch has finished.
        /// </summary>
        void OnGetProjectsFailure(string error)
        {
            _failedToGetProjectsAndFiles = true;
        }

        /// <summary>
        /// Failures before the parallel stage leave at once, because no later step would run to
        /// check the flag.
        /// </summary>
        void OnGetCustomerFailure(string error)
        {
            _failedToGetProjectsAndFiles = true;
            AppManager.SetLoadingScreen(false);
            _sm.Back();
        }

        /// <summary>
        /// Any failure during the parallel stages ends here with Back, skipping Display.
        /// </summary>
        void OnGotAllFilesSuccess()
        {
            if (_failedToGetProjectsAndFiles)
            {
                _sm.Back();
                return;
            }

            // Keeps one file per name and calendar date. For example, two "plan.pdf" entries at
            // 09:00 and 17:00 on the same day reduce to whichever was added first. The date comes
            // from GetTimestampDateTime for the signed-in user. The result is then sorted newest
            // first.
            _sharedFiles = _sharedFiles
                    .GroupBy(x => new
                    {
                        FileName = x.GenericFile.FileName,
                        Timestamp = x.GetTimestampDateTime(_sm.AuthManager.User).Date // Only compare date, ignore time
                    })
                    .Select(g => g.First()) // Take the first occurrence in each group
                    .OrderByDescending(x => x.GetTimestampDateTime(_sm.AuthManager.User))
                    .ToList();

            Display();
            // Called after Display so the tab handlers fill the scrollers from the final lists.
            _sm.StartCoroutine(ResetPanelsCor());
        }


        IEnumerator ResetPanelsCor()
        {
            // Turning Projects and Files on runs their handlers, which fill the scrollers only
            // when switched on. One frame later General Information is turned on and the loading
            // screen is hidden.
            _sm.SalespersonViewsClients_Toggle_Projects.isOn = true;
            _sm.SalespersonViewsClients_Toggle_FilesShared.isOn = true;
            yield return null;
            _sm.SalespersonViewsClients_Toggle_GeneralInformation.isOn = true;
            AppManager.SetLoadingScreen(false);
            yield return null;
        }

        void OnButtonBackClicked()
        {
            _sm.Back();
        }

        #region Categories
        void OnProjectsClicked(bool isOn)
        {
            _sm.SalespersonViewsClients_GameObject_Projects.SetActive(isOn);

            if (!isOn) return;

		    // Shows the projects loaded for this client; the label appears when there are none.
		    _sm.SalespersonClientProjectsScroller_Scroller_Controller.SetList(_projects);
            _sm.SalespersonViewsClients_GameObject_NoProjectsLabel.SetActive(_projects == null || _projects.Count < 1);
        }

        void OnFilesSharedClicked(bool isOn)
        {
            _sm.SalespersonViewsClients_GameObject_Files.SetActive(isOn);

            if (!isOn) return;

            // Pairs each shared file with the project it belongs to
            var files = new Dictionary<SharedFile, Project>();
            foreach (SharedFile file in _sharedFiles)
            {
                // A file with no matching project in _projects is paired with null.
                Project project = _projects.FirstOrDefault(p => p.Id.Equals(file.ProjectId));
                files.Add(file, project);
            }

            _sm.SalespersonViewsCustomerFiles_Scroller_Controller.SetList(files, OnDocumentUpdate);
            _sm.SalespersonViewsClients_GameObject_NoFilesLabel.SetActive(_sharedFiles == null || _sharedFiles.Count < 1);
        }
        /// <summary>
        /// Passed to the files scroller as its update callback; it does nothing.
        /// </summary>
        void OnDocumentUpdate() { }

        void OnGeneralInformationClicked(bool isOn)
        {
            _sm.SalespersonViewsClients_GameObject_GeneralInfo.SetActive(isOn);
        }
        #endregion

        #region Call Via App
        void OnButtonCallViaAppClicked()
        {
            // The permission check runs only when online. StartCall runs only if permissions are
            // granted; otherwise OnPermissionsFailed shows a popup.
            _sm.AppManager.ExecuteIfOnline(() =>
            {
                _sm.PermissionManager.CheckCallPermissions(
                    StartCall,
                    OnPermissionsFailed
                );
            });
        }

        void StartCall()
        {
            // A call request is refused when no customer is loaded, when a call is already active,
            // or when the screen is being captured while not screensharing.
            if (_customer == null)
            {
                string message = "Could not call via app. Could not find customer.";
                _sm.Popup_ErrorMessagePopup.Display(message);
                Debug.LogError(message);
                return;
            }

            if (DesktopCallState.IsOnCall)
            {
                string message = "Could not call via app. You are already on a call.";
                _sm.Popup_ErrorMessagePopup.Display(message);
                Debug.LogError(message);
                return;
            }

            if (IOSBroadcastBridge.CheckIfScreenIsCaptured() && !DesktopCallState.IsScreensharing)
            {
                string message = "Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.";
                _sm.GotIt_Popup.Open(message);
                return;
            }

            // Stops listening on any earlier request before replacing it, so only one listener
            // stays active.
            if (_callRequest != null)
            {
                _callRequest.StopListening();
                _callRequest = null;
            }

            // The request goes from the signed-in user's company and id to the customer and
            // carries the caller's name.
            _callRequest = new CallRequest(_sm.AuthManager.User.CompanyId, _sm.AuthManager.User.Id, _customer.Id, _sm.AuthManager.User.FullName);
            _sm.StartCoroutine(_callRequest.AddOrUpdateDbWithTask(
                onSuccess: () =>
                {
                    AppManager.SetLoadingScreen(false);
                    _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.
                                Display(false, false, "Cancel call", string.IsNullOrWhiteSpace(_customer.FullName) ? _customer.Email : _customer.FullName, OnButtonCancelCallViaAppClicked);

                    // On acceptance, the request record is deleted and its listener stopped before
                    // moving to the call state with the request id. On dismissal, the popup
                    // closes, the record is deleted and an error is shown.
                    _callRequest.GetAndListenForUpdates<CallRequest>(callRequest =>
                    {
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
                    }, error =>
                    {

                    });
                },
                onFailure: (error) => { _callRequest = null; }
            ));
        }

        void OnButtonCancelCallViaAppClicked()
        {
            CancelCallViaAppRequest();
        }

        /// <summary>
        /// With no active request, this only hides the loading screen.
        /// </summary>
        void CancelCallViaAppRequest()
        {
            if (_callRequest != null)
            {
                _sm.StartCoroutine(_callRequest.DeleteFromDbWithTask());
                _callRequest.StopListening();
                _callRequest = null;
            }

            AppManager.SetLoadingScreen(false);
        }

        void OnPermissionsFailed()
        {
            // Confirming calls OpenSettingsClicked; cancelling does nothing.
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings",
                "To join the video call, AxioAR needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.",
                onCancel: () => { },
                onConfirm: OpenSettingsClicked,
                false
            );
        }

        void OpenSettingsClicked()
        {

        }
        #endregion

        #region Chat
        void OnButtonSendEmailClicked()
        {
            if (_customer == null || string.IsNullOrEmpty(_customer.Email))
            {
                string message = "Could not send email. Could not find email.";
                _sm.Popup_ErrorMessagePopup.Display(message);
                Debug.LogError(message);
                return;
            }

            // A mailto link opens the system's default mail handler addressed to the customer.
            UrlOpener.Open($"mailto:{_customer.Email}");
        }

        void OnButtonGoToChatClicked()
        {
            // The chat state receives the customer id.
            _sm.ChangeState(_sm.salespersonChatState, _customer.Id);
        }
        #endregion

        #region Archive/Restore

        void OnButtonArchiveClick()
        {
            // ArchiveClient runs only if the user confirms.
            _sm.Popup_ConfirmationPopup_Title_ColorsReverted.
            Display(true, false, "Cancel", "Archive", "Archive profile", "Are you sure you want to archive this profile?", null, ArchiveClient, true);
        }

        void OnButtonRestoreClicked()
        {
            _sm.Popup_ConfirmationPopup_Title.
                Display(true, false, "Cancel", "Restore", "Are you sure you want to restore this profile?", null, RestoreClient, true);
        }

        void ArchiveClient()
        {
            AppManager.SetLoadingScreen(true);

            _sm.FirebaseFunctionsManager.ArchiveUserData(
                _customerId,
                onSuccess: OnClientUpdateSuccessfully,
                onFailure: OnClientUpdateFailure,
                showLoadingScreen: true
            );

            // The local flag is set right after the request is sent, so the Display call after
            // success shows Restore instead of Archive.
            _customer.IsArchived = true;
        }

        void RestoreClient()
        {
            AppManager.SetLoadingScreen(true);

            _sm.FirebaseFunctionsManager.RestoreUserData(
                _customerId,
                onSuccess: OnClientUpdateSuccessfully,
                onFailure: OnClientUpdateFailure,
                showLoadingScreen: true
            );

            _customer.IsArchived = false;
        }

        /// <summary>
        /// Display re-reads IsArchived and swaps the archive and restore buttons.
        /// </summary>
        void OnClientUpdateSuccessfully()
        {
            AppManager.SetLoadingScreen(false);
            Display();
        }

        void OnClientUpdateFailure(string exception)
        {
            AppManager.SetLoadingScreen(false);
            _sm.Popup_ErrorMessagePopup.Display($"Couldn't update user status: {exception}.");
        }

        void OnButtonAssignedTeamMemberClicked()
        {
            // This button is visible only when the page was entered from the admin panel. The
            // customer id goes to the assignment state.
            _sm.ChangeState(_sm.salespersonAdminChangeAssignedTeamMemberState, _customer.Id);
        }
        #endregion
    }
}
