/*
 * Lets the user pick other contributors of a project and place a call. Open wires the buttons and
 * the scroller's selection callback, then fetches every contributor in parallel. Once all fetches
 * end, the list is shown unless any fetch failed. Picked ids are kept in _selectedContributors.
 * Start call requires a selection, an online check and granted call permissions. StartCall then
 * stores a CallRequest for the first picked user and listens for updates. Acceptance switches the
 * state machine to the call state, dismissal shows a message, and both delete the request and stop
 * listening.
 */
using System.Collections.Generic;
using App;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System;
using Aldalix;
using Cysharp.Threading.Tasks;

namespace Desktop
{
    public class DesktopProjectGroupCallParticipantsPanel : MonoBehaviour
    {
        [SerializeField] 
        private Canvas canvas;
        
        [SerializeField] 
        private Button closeButton;

        [SerializeField]
        private Button startCallButton;
        
        [SerializeField]
        private GameObject noParticipantsLabel;
        
        [SerializeField] 
        private ContributorScrollerController scrollerController;

        [SerializeField] 
        private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;
        private Project _project;
        /// <summary>
        /// Ids of the users ticked in the scroller. It is changed only through
        /// OnContributorSelected, replaced after each data load and cleared on Close.
        /// </summary>
        private List<string> _selectedContributors = new();
        private List<User> _contributors = new();
        /// <summary>
        /// Set by any one failed contributor fetch and checked once in OnGotAllData, which closes
        /// the panel instead of showing a partial list.
        /// </summary>
        private bool _failedToGetData;
        /// <summary>
        /// The request waiting for an answer, or null when none is pending; CancelCallViaAppRequest
        /// does nothing to the database when it is null.
        /// </summary>
        private CallRequest _callRequest;
        
        public void Open(Project project)
        {
            _sm = DesktopStateMachine.Instance;
            _project = project;
            _failedToGetData = false;

            noParticipantsLabel.SetActive(false);
            canvas.enabled = true;
            closeButton.onClick.AddListener(Close);
            startCallButton.onClick.AddListener(CreateCallRequest);
            outSideClickChecker.AddListener(Close);

            scrollerController.SetSelectDelegate(OnContributorSelected);
            scrollerController.SetList();
            
            GetAllRequiredData();
        }

        public void Close()
        {
            _project = null;
            _selectedContributors.Clear();
            _contributors.Clear();
            scrollerController.SetList();
            
            closeButton.onClick.RemoveListener(Close);
            startCallButton.onClick.RemoveListener(CreateCallRequest);
            outSideClickChecker.RemoveListener(Close);
            
            canvas.enabled = false;
        }

        private void GetAllRequiredData()
        {
            // One user fetch is added to UniTaskUtility's list per contributor id.
            // WaitAllInParallel is then started with OnGotAllData as its completion callback.
            foreach (string contributorId in _project.Contributors)
            {
                var getContributorTask = new User(contributorId);
                UniTaskUtility.AddToList(getContributorTask.GetWithTask<User>(OnGotUser, OnFailure));
            }

            UniTaskUtility.WaitAllInParallel(_sm, OnGotAllData).Forget();
        }

        private void OnGotUser(User user)
        {
            // The signed-in user is skipped, so they cannot pick themself. A project whose only
            // contributor is the current user ends with an empty list and the no-participants
            // label.
            if (user.Id.Equals(_sm.AuthManager.User.Id)) return;
            
            _contributors.Add(user);
        }

        private void OnFailure(string error)
        {
            _failedToGetData = true;
        }

        private void OnGotAllData()
        {
            AppManager.SetLoadingScreen(false);

            if (_failedToGetData)
            {
                Close();
                return;
            }
            
            _selectedContributors = new();
            
            ShowList();
        }

        private void ShowList()
        {
            scrollerController.SetList(_contributors);
            // The label shows when no other contributor was loaded, for example when 0 users pass
            // the filter in OnGotUser.
            noParticipantsLabel.SetActive(_contributors == null || _contributors.Count < 1);
        }

        /// <summary>
        /// Adds or removes the id only when that changes the list. Repeated select events add no
        /// duplicate id, and deselecting an id that is not listed is skipped.
        /// </summary>
        private void OnContributorSelected(string userId, bool selected)
        {
            if (selected && !_selectedContributors.Contains(userId))
            {
                _selectedContributors.Add(userId);
            }
            else if (!selected && _selectedContributors.Contains(userId))
            {
                _selectedContributors.Remove(userId);
            }
        }
        
        private void CreateCallRequest()
        {
            if (_selectedContributors.Count < 1)
            {
                _sm.Popup_ErrorMessagePopup.Display("Please, select participant of call", 3);
                return;
            }

            List<User> participants = GetParticipantsList();
            
            // The permission check runs inside the online check, so StartCall runs only after both
            // pass. A permission failure shows the settings prompt instead.
            _sm.AppManager.ExecuteIfOnline(() =>
            {
                _sm.PermissionManager.CheckCallPermissions(() =>
                {
                    StartCall(participants);
                }, OnPermissionsFailed);
            });
        }

        private List<User> GetParticipantsList()
        {
            // Keeps the selected contributors in their fetched order, then keeps only the first
            // user for each email. For example, two selected records sharing one email yield a
            // single participant.
            return _contributors.Where(x => _selectedContributors.Contains(x.Id))
                .GroupBy(x => x.Email)
                .Select(g => g.First()).ToList();
        }
        
        private void OnPermissionsFailed()
        {
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false,
                cancelText: "Cancel",
                confirmText: "Settings",
                message: "To join the video call, AxioAR needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.",
                onCancelButtonPress: () => { },
                onConfirmButtonPress: OpenSettingsClicked,
                quitAppOnCancel: false);
        }
        
        private void OpenSettingsClicked()
        {
            Close();
        }

        /// <summary>
        /// Always clears the loading screen. If a request is pending, it deletes the request from
        /// the database, stops its update listener and drops the reference.
        /// </summary>
        private void CancelCallViaAppRequest()
        {
            AppManager.SetLoadingScreen(false);

            if (_callRequest == null) return;
            
            _sm.StartCoroutine(_callRequest.DeleteFromDbWithTask());
            _callRequest.StopListening();
            _callRequest = null;
        }
        
        /// <summary>
        /// Only the first user in the list is called, even when several are selected. The checks
        /// run in order: missing participant, an existing call, then screen capture while not
        /// screensharing. Any failed check shows a message and returns before anything is written.
        /// </summary>
        private void StartCall(List<User> callParticipants)
        {
            User participant = callParticipants[0];
            if (participant == null)
            {
                string missingCustomerError = "Could not call via app. Could not find customer.";
                _sm.Popup_ErrorMessagePopup.Display(missingCustomerError, 3f);
                Debug.LogError(missingCustomerError);
                return;
            }

            if (DesktopCallState.IsOnCall)
            {
                string alreadyWhileAlreadyOnCallError = "Could not call via app. You are already on a call.";
                _sm.Popup_ErrorMessagePopup.Display(alreadyWhileAlreadyOnCallError, 3f);
                Debug.LogError(alreadyWhileAlreadyOnCallError);
                return;
            }
            
            if (IOSBroadcastBridge.CheckIfScreenIsCaptured() && !DesktopCallState.IsScreensharing)
            {
                _sm.GotIt_Popup.Open("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center.");
                return;
            }

            // Stops the previous request's listener before a new request is made, so updates from
            // the old request no longer reach this panel.
            if (_callRequest != null)
            {
                _callRequest.StopListening();
                _callRequest = null;
            }
            
            _callRequest = new CallRequest(_sm.AuthManager.User.CompanyId, _sm.AuthManager.User.Id, 
                participant.Id, _sm.AuthManager.User.FullNameOrEmail, _project.Id);
            // The request is written first. Only on success are the cancel popup shown and the
            // update listener started. On failure the reference is simply dropped.
            _sm.StartCoroutine
            (
                _callRequest.AddOrUpdateDbWithTask(onSuccess: () =>
                {
                    AppManager.SetLoadingScreen(false);
                    
                    _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Display(false, false, "Cancel call",
                        participant.FullNameOrEmail, OnButtonCancelCallViaAppClicked);

                    _callRequest.GetAndListenForUpdates<CallRequest>((CallRequest callRequest) =>
                    {
                        // Both flags are checked on every update. Each handler closes the waiting
                        // popup, deletes the request and stops listening.
                        if (callRequest.Accepted) CallAccepted(callRequest);
                        if (callRequest.Dismissed) CallDismissed();

                    }, (string error) => { });
                }, onFailure: (string error) =>
                {
                    _callRequest = null;
                })
            );
        }

        private void OnButtonCancelCallViaAppClicked()
        {
            CancelCallViaAppRequest();
        }

        /// <summary>
        /// The request is cleared before the state change, which receives the request id and
        /// project id. Close runs last because it sets _project to null.
        /// </summary>
        private void CallAccepted(CallRequest callRequest)
        {
            _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
            CancelCallViaAppRequest();
            
            _sm.ChangeState(_sm.callState,callRequest.Id, true, _project.Id);
            Close();
        }
        
        private void CallDismissed()
        {
            _sm.SalespersonViewsClients_ConfirmationPopup_CallRequest.Close();
            CancelCallViaAppRequest();
            _sm.Popup_ErrorMessagePopup.Display("You call was dismissed by the callee");
        }
    }
}
