/*
 * Runs the in-call screen of a state machine. It checks camera and microphone permissions, fetches
 * the call, both users and the company, resolves recording consent, then joins an Agora channel
 * and wires up the call UI. Peers coordinate screen sharing, camera pause status and tap
 * annotations through one-byte AgoraMessage codes sent over the Agora data stream. Each side
 * tracks its role through static flags that outlive leaving and re-entering the state. While the
 * user is chatting, viewing a profile or sharing, other states cover the call and a minimized
 * overlay returns here; re-entry passes joinCall false, so only the UI is rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Agora.Rtc;
using Firebase.Firestore;
using Aldalix.FiniteStateMachine;
using static Aldalix.ScreenshotUtility;
using App;

namespace Desktop
{
    public class DesktopCallState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Id of the call document, taken from the first entry parameter and used for the fetch and
        /// for re-entry.
        /// </summary>
        private string _callId;
        /// <summary>
        /// True only on an entry that must fetch and join. It is cleared before joining, and
        /// ReturnToCallState passes false, so a re-entry never joins the channel a second time.
        /// </summary>
        private bool _joinCall;
        /// <summary>
        /// Set when the call belongs to a project. The message button then opens the project group
        /// chat instead of a one-to-one chat, and the value is passed back on re-entry.
        /// </summary>
        private string _projectId;
        /// <summary>
        /// True while the user is in a chat opened from the call; Display uses it to keep the
        /// minimized overlay visible outside this screen.
        /// </summary>
        private bool _isMessaging;
        /// <summary>
        /// True once a profile has been opened from the call; it keeps the minimized overlay
        /// available outside this screen.
        /// </summary>
        private bool _isViewingCustomerProfile;
        /// <summary>
        /// Menu layout last applied by UpdateMenuPanel. It is kept across exits so re-entering the
        /// state restores the same buttons, and StopCall resets it.
        /// </summary>
        private MenuPanelState _lastUsedMenuPanelState = MenuPanelState.CannotRequestScreenShare;

        /// <summary>
        /// Static so the value outlives this state while the user is elsewhere. It is true on both
        /// peers while a share is active, whether this side sends the share or views it.
        /// </summary>
        public static bool IsScreensharing;

        /// <summary>
        /// True from OnPermissionsSuccess until Exit, while this screen is the one shown; Display
        /// hides the minimized overlay while it is set.
        /// </summary>
        private bool _isCallState;
        /// <summary>
        /// Static; true from JoinChannel until LeaveChannel. It gates recording updates, so
        /// listener callbacks that arrive after leaving are dropped.
        /// </summary>
        public static bool IsOnCall;
        /// <summary>
        /// Sender side: true once the local screen capture is encoding and StartBroadcasting has
        /// been sent. It drives the sharing-screen canvas in Display.
        /// </summary>
        private bool _isBroadcasting;

        /// <summary>
        /// Holds the screenshot record between the start of the upload and the database write that
        /// follows the storage callback.
        /// </summary>
        private SharedFile _lastSharedFile;

        /// <summary>
        /// Viewer side: set when StartBroadcasting arrives, so the waiting overlay is cleared only
        /// once frames have been announced.
        /// </summary>
        private bool _receiveBroadcastingData;
        /// <summary>
        /// Set when the user closes the annotation panel; keeps the panel hidden for the rest of
        /// the call, even if sharing restarts.
        /// </summary>
        private bool _markitPanelClosedWithinCall;
        /// <summary>
        /// Viewer side: taps are sent as annotations only while this is true, which is while a
        /// remote share is decoding.
        /// </summary>
        private bool _markitEnabled;

        /// <summary>
        /// Last remote video state seen. When ScreenshareStarted arrives while this is already
        /// decoding, the share UI is shown at once instead of waiting for the next state change.
        /// </summary>
        private REMOTE_VIDEO_STATE _lastRemoteStateReceived;
        private Call _call;
        private User _callee;
        private User _caller;
        /// <summary>
        /// True when the signed-in user is the caller; used throughout to pick the other party from
        /// caller and callee.
        /// </summary>
        private bool _isCaller;
        /// <summary>
        /// True on the side that sends its screen. It is static with a private setter, so any code
        /// can read it but only this class changes it.
        /// </summary>
        public static bool isScreenShareInitiator { get; private set; }

        /// <summary>
        /// Last captured screenshot, kept for the save and share callbacks of the screenshot popup.
        /// </summary>
        private Texture2D _screenshotTexture;
        // history from before we entered this call state, restored on stop-call/fail
        private Stack<State> _historyAtStartOfCall;
        /// <summary>
        /// Recording consent result passed to JoinCall; it is written to this participant's entry
        /// once the channel is joined.
        /// </summary>
        private bool _allowsRecording;

        public DesktopCallState(DesktopStateMachine stateMachine) : base("DesktopCallState", stateMachine)
        {
            // Keeps the typed machine so its UI references and managers can be reached without
            // casts.
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            // Entry parameters: index 0 is the call id, index 1 the optional join flag (false when
            // absent), index 2 the optional project id. A present index 1 must be a bool, or the
            // cast throws.
            _callId = parameters[0].ToString();
            _joinCall = parameters.Length >= 2 ? (bool)parameters[1] : false;
            _projectId = parameters.Length > 2 ? (string)parameters[2] : null;
            // The rest of the setup continues in one of the two callbacks. Success builds the UI
            // and possibly joins; failure shows a popup.
            _sm.PermissionManager.CheckCallPermissions(OnPermissionsSuccess, OnPermissionsFailed);
        }

        public override void Exit()
        {
            base.Exit();
            // Removes every listener added in OnPermissionsSuccess. Enter adds them again on each
            // re-entry, so a skipped removal would make that handler run twice per click.
            _sm.SalespersonCall_Canvas.enabled = false;
            _sm.SalespersonCall_Button_StopCall.onClick.RemoveListener(OnButtonStopCallClicked);
            _sm.SalespersonCall_Button_Message.onClick.RemoveListener(OnButtonMessageClicked);
            _sm.SalespersonCall_Toggle_AudioControl.onValueChanged.RemoveListener(OnToggleAudioControlChanged);
            _sm.SalespersonCall_Toggle_VideoControl.onValueChanged.RemoveListener(OnToggleVideoControlChanged);
            _sm.SalespersonCall_Button_TakeScreenshot.onClick.RemoveListener(TakeScreenshotPressed);
            _sm.SalespersonCall_Toggle_Menu.onValueChanged.RemoveListener(OnMenuToggleClicked);
            // Once this is false, Display treats the call as running in the background and may
            // show the minimized overlay.
            _isCallState = false;
            _sm.Popup_ConfirmationPopup_AudioRecording.Close();

            _sm.SalespersonCall_Button_RequestScreenshare.onClick.RemoveListener(OnButtonRequestScreenShareClicked);
            _sm.SalespersonCall_Button_StartScreenshare.onClick.RemoveListener(OnButtonStartScreenShare);
            _sm.SalespersonCall_Button_StopScreenshare.onClick.RemoveListener(OnButtonStopScreenShare);
            _sm.SalespersonCall_Button_CustomerProfile.onClick.RemoveListener(OnButtonCustomerProfileClicked);
            _sm.SalespersonCall_Button_CloseMarkit.onClick.RemoveListener(OnCloseMarkitClicked);
            _sm.SalespersonCall_Button_GoToHomeView.onClick.RemoveListener(OnGoToHomePageClicked);
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.OnPointerClickNormalized.RemoveListener(OnPointerClickNormalized);
            _sm.SalespersonCall_ClickableRectTransform_MenuClose.OnPointerClickNormalized.RemoveListener(OnPointerClickOutsideMenu);
            _sm.SalespersonCall_RectTransform_Menu.gameObject.SetActive(false);
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);

            // The minimized overlay button is not touched here. Its listener is tied to the
            // channel through JoinChannel and LeaveChannel, so the overlay keeps working from
            // other states.
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.enabled = false;
        }

        public override bool Validate()
        {
            // True only when a first parameter exists, is non-null and is a string; later
            // parameters are not checked here.
            return parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string) ? false : true;
        }

        public override void Display()
        {
            base.Display();
            // While this screen is active the overlay is always hidden. Otherwise it shows when
            // any background activity or the call itself is running; for example, viewing a
            // profile during a call gives true through IsOnCall alone.
            if (_isCallState)
            {
                _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = false;
            }
            else
            {
                _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = _isMessaging || IsScreensharing || _isViewingCustomerProfile || IsOnCall;
            }

            _sm.SalespersonCall_Canvas_SharingScreen.enabled = _isBroadcasting;

            // Video toggle on means the camera is off, so the local tile keeps its disabled
            // overlay.
            if (_sm.SalespersonCall_Toggle_VideoControl.isOn)
            {
                SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, true);
            }

            // The sharer cannot toggle its camera while its screen is the outgoing video.
            _sm.SalespersonCall_Toggle_VideoControl.gameObject.SetActive(!isScreenShareInitiator);
        }

        void OnPermissionsSuccess()
        {
            // Hides the side menu and shows loading while data is fetched. The non-join branch
            // below and JoinCall turn loading off again.
            _sm.SideMenu.ShowMenu(false);
            AppManager.SetLoadingScreen(true);
            _sm.SalespersonCall_Button_TakeScreenshot.onClick.AddListener(TakeScreenshotPressed);
            _sm.SalespersonCall_Button_StopCall.onClick.AddListener(OnButtonStopCallClicked);
            _sm.SalespersonCall_Button_Message.onClick.AddListener(OnButtonMessageClicked);
            _sm.SalespersonCall_Toggle_AudioControl.onValueChanged.AddListener(OnToggleAudioControlChanged);
            _sm.SalespersonCall_Toggle_VideoControl.onValueChanged.AddListener(OnToggleVideoControlChanged);
            _sm.SalespersonCall_Toggle_Menu.onValueChanged.AddListener(OnMenuToggleClicked);

            _sm.SalespersonCall_Button_CustomerProfile.onClick.AddListener(OnButtonCustomerProfileClicked);
            _sm.SalespersonCall_Button_StartScreenshare.onClick.AddListener(OnButtonStartScreenShare);
            _sm.SalespersonCall_Button_RequestScreenshare.onClick.AddListener(OnButtonRequestScreenShareClicked);
            _sm.SalespersonCall_Button_StopScreenshare.onClick.AddListener(OnButtonStopScreenShare);
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.OnPointerClickNormalized.AddListener(OnPointerClickNormalized);
            _sm.SalespersonCall_ClickableRectTransform_MenuClose.OnPointerClickNormalized.AddListener(OnPointerClickOutsideMenu);
            _sm.SalespersonCall_Button_CloseMarkit.onClick.AddListener(OnCloseMarkitClicked);
            _sm.SalespersonCall_Button_GoToHomeView.onClick.AddListener(OnGoToHomePageClicked);

            // An active sharer always gets the stop button; anyone else sees the layout saved from
            // the last visit.
            UpdateMenuPanel(isScreenShareInitiator ? MenuPanelState.CanStopScreenShare : _lastUsedMenuPanelState);
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.enabled = true;
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            _sm.SalespersonCall_RectTransform_Menu.gameObject.SetActive(false);
            // The annotation panel reappears only for a viewer of an active share who has not
            // closed it during this call.
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(IsScreensharing && !isScreenShareInitiator && !_markitPanelClosedWithinCall);

            _isCallState = true;

            // Re-entry with joinCall false, coming back from chat, profile or home, just shows the
            // existing call UI.
            if (!_joinCall)
            {
                _sm.SalespersonCall_Canvas.enabled = true;
                AppManager.SetLoadingScreen(false);
                Display();
                return;
            }

            // capture prior history so stop-call can restore it
            _historyAtStartOfCall = new Stack<State>(_sm.GetHistory().Reverse());

            _joinCall = false;
            FetchCallAndJoin();
        }


        #region MANAGE_CALL ON JOIN

        private void FetchCallAndJoin()
        {
            // Fetches run one after another: the call (up to 3 tries, 1 s apart), then the caller,
            // then the callee, then the company. A failure at any of the first three goes Back,
            // while a company failure still joins, with recording not allowed.
            _sm.StartCoroutine(FetchCallWithRetry(_callId, 3, 1f, fetchedCall =>
            {
                _call = fetchedCall;
                _sm.StartCoroutine(FetchUser(fetchedCall.CallerId, user =>
                {
                    _caller = user;
                    // Compares ids, so _isCaller is known before any handler picks the other
                    // party.
                    _isCaller = _caller.Id == _sm.AuthManager.User.Id;
                    _sm.StartCoroutine(FetchUser(fetchedCall.CalleeId, calleeUser =>
                    {
                        _callee = calleeUser;
                        // consent needs the org setting - a failed read skips consent
                        _sm.StartCoroutine(FetchCompany(fetchedCall.CompanyId,
                            ResolveConsentAndJoin,
                            error =>
                            {
                                Debug.LogError($"Could not fetch call company, recording consent skipped: {error}");
                                JoinCall(false);
                            }));
                    }, error => _sm.Back()));
                }, error => _sm.Back()));
            }, error => _sm.Back()));
        }

        /// <summary>
        /// Resolves consent then connects.
        /// </summary>
        private void ResolveConsentAndJoin(Company company)
        {
            // Loading is cleared first so the consent popup can be seen. JoinCall is handed over
            // as the continuation that receives the recording choice.
            AppManager.SetLoadingScreen(false);
            AudioRecordingConsentFlow.Resolve(
                _sm.AuthManager.User,
                company,
                _sm.Popup_ConfirmationPopup_AudioRecording,
                JoinCall);
        }

        private void JoinCall(bool allowsRecording)
        {
            // Stored before JoinChannel, so the value is ready when OnJoinChannelSuccess writes
            // the participant entry.
            _allowsRecording = allowsRecording;
            _sm.SalespersonCall_Canvas.enabled = true;
            JoinChannel();
            Display();
            AppManager.SetLoadingScreen(false);
        }

        private IEnumerator FetchCompany(string companyId, Action<Company> onSuccess, Action<string> onFailure)
        {
            var company = new Company(companyId);
            var done = false;
            Company result = null;
            string errorMsg = null;
            // Reads the company with the cache allowed. Either callback sets done, and the
            // WaitUntil below holds the coroutine until one of them has run.
            yield return _sm.StartCoroutine(company.GetWithTask<Company>(
                dbCompany => { result = dbCompany; done = true; },
                err => { errorMsg = err; done = true; },
                getFundamentalPropertiesOnly: false, tryFromCache: true, dataMustExistInDatabase: true));
            yield return new WaitUntil(() => done);

            // Success needs a non-null result with a non-empty Id. Otherwise the reported error is
            // passed on, or a not-found message when no error text came.
            if (result != null && !string.IsNullOrEmpty(result.Id))
            {
                onSuccess?.Invoke(result);
            }
            else
            {
                onFailure?.Invoke(errorMsg ?? $"Company {companyId} not found.");
            }
        }

        private void OnPermissionsFailed()
        {
            // Both buttons end in Back, so the state is left without joining the call.
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings",
                "To join the video call, AxioAR needs access to your camera and microphone.\n\n" +
                "Please enable these permissions in your device settings to continue.",
                cancelButtonPress: _sm.Back,
                confirmButtonPress: OpenSettingsClicked);
        }

        private void OpenSettingsClicked()
        {
            _sm.Back();
        }

        private IEnumerator FetchCallWithRetry(string callId, int maxAttempts, float retryDelaySeconds, Action<Call> onSuccess, Action<string> onFailure)
        {
            string lastError = null;

            // Example with 3 attempts and 1 s delay: fail, wait 1 s, fail, wait 1 s, fail, then
            // onFailure. That is at most two waits, and a success on any attempt stops the loop at
            // once.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                bool finished = false;
                Call fetchedCall = null;
                var callToFetch = new Call(callId);

                yield return _sm.StartCoroutine(callToFetch.GetWithTask<Call>(
                    call => { fetchedCall = call; finished = true; },
                    error => { lastError = error; finished = true; },
                    getFundamentalPropertiesOnly: false,
                    tryFromCache: true,
                    dataMustExistInDatabase: true));

                yield return new WaitUntil(() => finished);

                // An empty Id counts as a failed attempt, just like a reported error.
                if (fetchedCall != null && !string.IsNullOrEmpty(fetchedCall.Id))
                {
                    onSuccess?.Invoke(fetchedCall);
                    yield break;
                }

                if (attempt < maxAttempts)
                {
                    yield return new WaitForSeconds(retryDelaySeconds);
                }
            }

            // lastError holds the latest reported error; if every attempt only returned an empty
            // result, the generic message is used instead.
            onFailure?.Invoke(lastError ?? $"Failed to fetch Call {callId} after {maxAttempts} tries.");
        }

        private IEnumerator FetchUser(string userId, Action<User> onSuccess, Action<string> onFailure)
        {
            var user = new User(userId);
            var done = false;
            User result = null;
            string errorMsg = null;
            // Unlike the call and company reads, user data is read with the cache turned off.
            yield return _sm.StartCoroutine(user.GetWithTask<User>
            (
                dbUser => { result = dbUser; done = true; },
                err => { errorMsg = err; done = true; },
                getFundamentalPropertiesOnly: false, tryFromCache: false, dataMustExistInDatabase: true
            ));

            yield return new WaitUntil(() => done);

            if (result != null && !string.IsNullOrEmpty(result.Id))
            {
                onSuccess?.Invoke(result);
            }
            else
            {
                onFailure?.Invoke(errorMsg ?? $"CALL TEST: User {userId} not found.");
            }
        }
        #endregion


        #region CALL MANAGING

        private void JoinChannel()
        {
            // Resets remote tiles, the menu and annotation input to the no-share baseline before
            // any Agora event can arrive.
            SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, false);
            UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.enabled = true;
            IsOnCall = true;

            StartObservingRecording();

            // A fresh join starts with no share, chat or profile open, whatever these flags held
            // before.
            IsScreensharing = false;
            _isMessaging = false;
            _isViewingCustomerProfile = false;

            // Both tiles start disabled; later decoding and encoding events enable them.
            SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, true);
            SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, true);
            SetVideoSurfacesDisabledWithReason(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, "", false);
            InitVideoSurfaces(_sm.SalespersonCall_VideoSurfaces);

            // Added here, not in OnPermissionsSuccess, so it lives for the whole channel and still
            // works after Exit while the user is in chat or elsewhere.
            _sm.SalespersonCall_Button_MinimizedOverlay.onClick.AddListener(OnButtonMinimizedOverlayClicked);

            // Each subscription here has a matching removal in LeaveChannel. An unmatched += would
            // make the handler run twice on the next call.
            _sm.AgoraManager.OnError += OnAgoraError;
            _sm.AgoraManager.OnJoinChannelSuccess += OnJoinChannelSuccess;
            _sm.AgoraManager.OnRemoteVideoStateChanged += OnRemoteVideoStateChanged;
            _sm.AgoraManager.OnLocalVideoStateChanged += OnLocalVideoStateChanged;
            _sm.AgoraManager.OnUserOffline += OnUserOffline;
            _sm.AgoraManager.OnUserJoined += OnUserJoined;
            _sm.AgoraManager.OnStreamMessage += OnReceivedAgoraMessage;
            // Both the token and the channel name come from the fetched call document.
            _sm.AgoraManager.JoinChannel(_call.AgoraToken, _call.Id);

            // A Unity toggle raises onValueChanged when isOn changes, so resetting these unmutes
            // the microphone and turns video on if they were on.
            _sm.SalespersonCall_Toggle_AudioControl.isOn = false;
            _sm.SalespersonCall_Toggle_VideoControl.isOn = false;
            _sm.AgoraManager.EnsureFrontCamera();

            // The screen stays awake for the whole call; LeaveChannel restores the system setting.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Display();
        }

        private void StartObservingRecording()
        {
            _call.GetAndListenForUpdates<Call>(
                updatedCall =>
                {
                    // Updates that arrive after LeaveChannel has cleared IsOnCall are ignored.
                    if (!IsOnCall) { return; }
                    SetRecordingIndicators(updatedCall.IsRecording);
                },
                error => Debug.LogError($"Could not observe call recording state: {error}"));
        }

        private void StopObservingRecording()
        {
            // Works with a null call; the indicators are cleared either way.
            _call?.StopListening();
            SetRecordingIndicators(false);
        }

        private void SetRecordingIndicators(bool isRecording)
        {
            // The full-screen and minimized indicators always change together.
            _sm.SalespersonCall_RecordingIndicator.SetActive(isRecording);
            _sm.SalespersonCall_RecordingIndicatorMinimized.SetActive(isRecording);
        }

        private void LeaveChannel()
        {
            // Flags are cleared first, so recording callbacks and Display see the call as over.
            IsOnCall = false;
            IsScreensharing = false;
            _isMessaging = false;
            _isViewingCustomerProfile = false;

            StopObservingRecording();

            _sm.AgoraManager.LeaveChannel();
            // Only this user's entry is marked here; the other party is marked from OnUserOffline.
            MarkParticipantLeft(_sm.AuthManager.User.Id);

            ClearVideoSurfaces(_sm.SalespersonCall_VideoSurfaces);

            _sm.SalespersonCall_Button_MinimizedOverlay.onClick.RemoveListener(OnButtonMinimizedOverlayClicked);

            _sm.AgoraManager.OnError -= OnAgoraError;
            _sm.AgoraManager.OnJoinChannelSuccess -= OnJoinChannelSuccess;
            _sm.AgoraManager.OnRemoteVideoStateChanged -= OnRemoteVideoStateChanged;
            _sm.AgoraManager.OnLocalVideoStateChanged -= OnLocalVideoStateChanged;
            _sm.AgoraManager.OnUserOffline -= OnUserOffline;
            _sm.AgoraManager.OnUserJoined -= OnUserJoined;
            _sm.AgoraManager.OnStreamMessage -= OnReceivedAgoraMessage;
            Screen.sleepTimeout = SleepTimeout.SystemSetting;

            // Per-call viewer state is reset, so the next call starts with the annotation panel
            // allowed and annotations off.
            _receiveBroadcastingData = false;
            _markitPanelClosedWithinCall = false;
            _markitEnabled = false;
        }

        #endregion

        #region BUTTON_CLICK

        private void OnButtonStopCallClicked()
        {
            // Only the confirm button ends the call, through StopCall.
            _sm.Popup_FullSize_ConfirmationPopup_Title.Display(true, false, "End call", "Don't do it",
                "Are you sure you want to end this call?",
                StopCall, null, true);
        }

        private void OnButtonMessageClicked()
        {
            // Set before Display so the chat counts as a background activity for the minimized
            // overlay.
            _isMessaging = true;
            Display();
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            _sm.SalespersonCall_Canvas.enabled = false;
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;

            // Project calls open the group chat; other calls open the one-to-one chat with the
            // other party.
            if (_projectId != null)
            {
                _sm.ChangeState(_sm.projectGroupChatState, _projectId, false);
            }
            else
            {
                _sm.ChangeState(_sm.salespersonChatState, (_isCaller ? _call.CalleeId : _call.CallerId), false);
            }
        }

        private void OnButtonCustomerProfileClicked()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            _isViewingCustomerProfile = true;
            Display();

            var customerId = _isCaller ? _call.CalleeId : _call.CallerId;
            // A call between two salespeople counts as a team call, which opens the team-member
            // profile instead of a client profile.
            if (IsTeamCall())
            {
                _sm.ChangeState(_sm.salespersonAdminTeamMembersProfileState, customerId, false);
            }
            else
            {
                _sm.ChangeState(_sm.salespersonClientProfileState, customerId, false);
            }

            _sm.SalespersonCall_Canvas.enabled = false;
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;
        }

        private void OnButtonRequestScreenShareClicked()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            UpdateMenuPanel(MenuPanelState.WaitingForScreenShareRequestToBeAccepted);
            // One-byte message. The other side answers either by starting to share or with
            // ScreenshareDenied.
            _sm.AgoraManager.SendMessage(new byte[] { (byte)AgoraMessage.ScreenshareRequest });
        }

        private void OnButtonStartScreenShare()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            // Marked as sharer before StartSharing, so incoming share-control messages are ignored
            // from now on.
            isScreenShareInitiator = true;
            StartSharing();
        }

        private void OnButtonStopScreenShare()
        {
            // Also reached from OnUserOffline when the viewer disappears during a share.
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            isScreenShareInitiator = false;
            UpdateMenuPanel(MenuPanelState.CanScreenShare);
            StopSharing();
        }

        private void OnGoToHomePageClicked()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            Display();
            // The call keeps running in the background; the minimized overlay is the way back.
            _sm.ChangeState(_sm.salespersonHomeState);
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;
        }

        void OnCloseMarkitClicked()
        {
            // Remembered for the rest of the call, so later share starts keep the panel hidden.
            _markitPanelClosedWithinCall = true;
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
        }

        private void OnPointerClickOutsideMenu(Vector2 positionNormalized)
        {
            // Any click on the close area dismisses an open menu.
            if (_sm.SalespersonCall_Toggle_Menu.isOn)
            {
                _sm.SalespersonCall_Toggle_Menu.isOn = false;
            }
        }

        private void OnPointerClickNormalized(Vector2 positionNormalized)
        {
            if (_sm.SalespersonCall_Toggle_Menu.isOn)
            {
                _sm.SalespersonCall_Toggle_Menu.isOn = false;
            }

            // Only a viewer of a decoding share may annotate; other clicks only close the menu.
            if (!_markitEnabled)
            {
                return;
            }

            // Message layout: byte 0 is Annotation (4), bytes 1 to 4 hold float x and bytes 5 to 8
            // hold float y, nine bytes in all. For example, a tap at (0.5, 0.25) sends 4 followed
            // by the four bytes of each float.
            var positionNormalizedAsBytes = new[] { (byte)AgoraMessage.Annotation }
                .Concat(BitConverter.GetBytes(positionNormalized.x))
                .Concat(BitConverter.GetBytes(positionNormalized.y)).ToArray();
            _sm.AgoraManager.SendMessage(positionNormalizedAsBytes);
        }

        private void OnToggleAudioControlChanged(bool changed)
        {
            // Toggle on mutes the microphone.
            _sm.AgoraManager.MuteMicrophone(changed);
        }

        private void OnToggleVideoControlChanged(bool changed)
        {
            // Inverted: toggle on turns video off.
            _sm.AgoraManager.ToggleVideo(!changed);
        }

        private void OnButtonMinimizedOverlayClicked()
        {
            // Returns from chat, profile or home by re-entering this state without rejoining.
            _isMessaging = false;
            Display();
            ReturnToCallState();
        }

        #endregion

        #region CALLBACKS
        private void OnUserJoined(RtcConnection connection, uint uid, int elapsed)
        {
            // a late joiner needs the current screen-share state broadcast again
            if (isScreenShareInitiator)
            {
                _sm.AgoraManager.SendMessage(new byte[] { (byte)AgoraMessage.ScreenshareStarted });
                if (_isBroadcasting)
                {
                    _sm.AgoraManager.SendMessage(new byte[] { (byte)AgoraMessage.StartBroadcasting });
                }
                return;
            }
            // A non-sharing side is offered sharing again once someone joins.
            HandleScreenShareButtonView();
        }

        private void OnUserOffline(RtcConnection connection, uint uid, USER_OFFLINE_REASON_TYPE reason)
        {
            // Records the other party as left; this relies on _callee and _caller having been
            // fetched.
            MarkParticipantLeft(_isCaller ? _callee.Id : _caller.Id);

            if (isScreenShareInitiator)
            {
                // the other side is gone, stop sharing
                OnButtonStopScreenShare();
            }
            else if (IsScreensharing)
            {
                // A viewer drops its share UI because the sender is gone.
                ResetRemoteScreenShare();
            }
            // With nobody else left in the channel, no share can be requested.
            UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);
        }

        private void OnReceivedAgoraMessage(RtcConnection connection,
            uint remoteUid,
            int streamId,
            byte[] data,
            uint length,
            ulong sentTs)
        {
            // Every message carries its type in byte 0, so a payload needs at least one byte. The
            // pause and camera messages in this first chain are handled for both roles.
            if (data[0] == (byte)AgoraMessage.PauseStatusRequest)
            {
                // Answers a status query with this side's current camera state.
                var messageToSend = _sm.AgoraManager.IsPaused ?
                    new[] { (byte)AgoraMessage.CameraPaused } : new[] { (byte)AgoraMessage.CameraResumed };

                _sm.AgoraManager.SendMessage(messageToSend);
            }
            else if (data[0] == (byte)AgoraMessage.CameraResumed)
            {
                SetVideoSurfacesDisabledWithReason(_sm.SalespersonCall_VideoSurfaces,
                    VideoSurfaceHelper.VideoSurfaceTypes.Remote, "", false);
            }
            else if (data[0] == (byte)AgoraMessage.CameraPaused)
            {
                // Shows a waiting text over the remote tile, naming the other party.
                SetVideoSurfacesDisabledWithReason(_sm.SalespersonCall_VideoSurfaces,
                    VideoSurfaceHelper.VideoSurfaceTypes.Remote, "Hold tight! " + (_isCaller ? _callee.FullName : _caller.FullName) + " will be back soon...", true);
            }

            if (_sm.AgoraManager.CallLogs)
            {
                Debug.Log($"[Call] Received message {(AgoraMessage)data[0]} and isScreenShareInitiator: {isScreenShareInitiator} ");
            }

            // Annotations are shown on either side. Bytes 1 to 4 and 5 to 8 hold the floats
            // written by OnPointerClickNormalized, so the payload needs nine bytes.
            if (data[0] == (byte)AgoraMessage.Annotation)
            {
                var x = BitConverter.ToSingle(data, 1);
                var y = BitConverter.ToSingle(data, 5);
                var normalizedPosition = new Vector2(x, y);
                ShowAnnotation(normalizedPosition);
            }

            // The sharer ignores every share-control message below, including new share requests.
            if (isScreenShareInitiator)
            {
                return;
            }

            if (data[0] == (byte)AgoraMessage.ScreenshareStarted)
            {
                IsScreensharing = true;
                if (_isBroadcasting)
                {
                    return;
                }

                UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);

                // If frames are already decoding, the share is shown now; otherwise
                // OnRemoteVideoStateChanged shows it when decoding starts.
                if (_lastRemoteStateReceived == REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_DECODING)
                {
                    SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, false);
                    UpdateMenuPanel(MenuPanelState.ScreenShareReceived);
                    _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(!_markitPanelClosedWithinCall);
                    _markitEnabled = true;
                }
            }
            else if (data[0] == (byte)AgoraMessage.ScreenshareStopped)
            {
                ResetRemoteScreenShare();
                HandleScreenShareButtonView();
            }
            else if (data[0] == (byte)AgoraMessage.ScreenshareDenied)
            {
                HandleScreenShareButtonView();
            }
            else if (data[0] == (byte)AgoraMessage.CameraResumed)
            {
                // CameraResumed was already handled above. Here a viewer of a share also updates
                // the waiting overlay, which stays up until StartBroadcasting has arrived.
                if (!IsScreensharing || isScreenShareInitiator)
                {
                    return;
                }

                SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, !_receiveBroadcastingData);
            }
            else if (data[0] == (byte)AgoraMessage.StartBroadcasting)
            {
                // Marks the frames as announced, which clears the waiting overlay.
                _receiveBroadcastingData = true;
                SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, !_receiveBroadcastingData);
            }
            else if (data[0] == (byte)AgoraMessage.ScreenshareRequest)
            {
                OnScreenshareRequest();
            }
        }

        private void OnAgoraError(int code, string message)
        {
            Debug.Log(code);
        }

        private void OnLocalVideoStateChanged(VIDEO_SOURCE_TYPE source, LOCAL_VIDEO_STREAM_STATE state, LOCAL_VIDEO_STREAM_ERROR errorCode)
        {
            // Only the primary screen source counts as the share; every other source is treated as
            // the camera.
            var isScreenSource = source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY;

            switch (state)
            {
                case LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_STOPPED:
                    if (!isScreenSource)
                    {
                        SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, true);
                    }

                    // Screen capture stopping during a share brings the user back to this screen
                    // and ends the share for both sides.
                    if (isScreenSource && IsScreensharing)
                    {
                        ReturnToCallState();
                        StopSharing();
                    }
                    break;
                case LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_ENCODING:
                    if (!isScreenSource)
                    {
                        // Camera encoding clears the overlay unless the user has switched video
                        // off.
                        SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, _sm.SalespersonCall_Toggle_VideoControl.isOn);
                    }

                    if (isScreenSource && IsScreensharing)
                    {
                        // The share counts as live only once its frames encode, which is when
                        // StartBroadcasting goes out.
                        BroadcastingStarted();
                    }
                    break;
                case LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_FAILED:
                    if (source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY && IsScreensharing)
                    {
                        ReturnToCallState();
                        StopSharing();
                    }
                    break;
            }

            if (_sm.AgoraManager.CallLogs)
            {
                Debug.Log($"[Call] Received local state {state}, source {source} and isScreenShareInitiator: {isScreenShareInitiator} ");
            }
        }

        private void OnRemoteVideoStateChanged(RtcConnection connection,
            uint remoteUid,
            REMOTE_VIDEO_STATE state,
            REMOTE_VIDEO_STATE_REASON reason,
            int elapsed)
        {
            Debug.Log($"Connection with UUid {remoteUid} changed state to {state} because of {reason}");

            switch (state)
            {
                case REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_STOPPED:
                    SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, true);
                    break;
                case REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_DECODING:
                    SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, false);
                    SetVideoSurfacesDisabledWithReason(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, "", false);
                    break;
                case REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_FROZEN:
                    // Only a freeze caused by the other app going to the background shows the
                    // waiting text.
                    if (reason == REMOTE_VIDEO_STATE_REASON.REMOTE_VIDEO_STATE_REASON_SDK_IN_BACKGROUND)
                    {
                        SetVideoSurfacesDisabledWithReason(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, "Hold tight! "+ (_isCaller ? _callee.FullName : _caller.FullName) + " will be back soon...", true);
                    }
                    break;
                case REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_FAILED:
                    break;
                default:
                    break;
            }

            if (_sm.AgoraManager.CallLogs)
            {
                Debug.Log($"[Call] Received Remote state {state}, reason {reason} and isScreenShareInitiator: {isScreenShareInitiator} ");
            }

            // Saved before the role check, so the ScreenshareStarted handler can consult it on
            // either role.
            _lastRemoteStateReceived = state;
            if (isScreenShareInitiator)
            {
                return;
            }

            // Viewer during a share: stopped video means waiting with annotations off, while
            // decoding shows the share and the panel unless the user closed it.
            if (IsScreensharing)
            {
                if (state == REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_STOPPED)
                {
                    SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, true);
                    UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);
                    _markitEnabled = false;
                }
                else if (state == REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_DECODING)
                {
                    SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, false);
                    UpdateMenuPanel(MenuPanelState.ScreenShareReceived);
                    _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(!_markitPanelClosedWithinCall);
                    _markitEnabled = true;
                }
            }
            else
            {
                // With no share, remote video is the camera, so the share UI is cleared and the
                // menu offers sharing.
                SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, false);
                HandleScreenShareButtonView();
                _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
                _markitEnabled = false;
            }
        }

        private void OnJoinChannelSuccess(RtcConnection rtcConnection, int elapsed)
        {
            Debug.Log($"Joined channel {rtcConnection.channelId} successfully");
            // Writes this user's Agora uid and join time into the call document once the channel
            // has been joined.
            MarkParticipantJoined(rtcConnection.localUid);
        }
        #endregion

        #region CALL_HELPER

        private void MarkParticipantJoined(uint agoraUid)
        {
            if (_call == null) { return; }

            var userId = _sm.AuthManager.User.Id;
            // Keys are dotted field paths under Participants; for example, user id u1 gives
            // Participants.u1.HasLeft.
            var participantPrefix = $"Participants.{userId}";
            var propertiesDictionary = new Dictionary<string, object>
            {
                { participantPrefix + ".AgoraUid", agoraUid },
                { participantPrefix + ".AgoraUids", FieldValue.ArrayUnion(agoraUid) },
                { participantPrefix + ".JoinedAt", DateTime.UtcNow },
                { participantPrefix + ".HasLeft", false },
                { participantPrefix + ".AllowsRecording", _allowsRecording }
            };
            _call.UpdatePropertiesFromDb(propertiesDictionary, null, null, false);
        }

        private void MarkParticipantLeft(string userId)
        {
            // Called for this user when leaving and for the other party when it goes offline; does
            // nothing without a call or an id.
            if (_call == null || string.IsNullOrEmpty(userId)) { return; }

            var participantPrefix = $"Participants.{userId}";
            var propertiesDictionary = new Dictionary<string, object>
            {
                { participantPrefix + ".HasLeft", true },
                { participantPrefix + ".LeftAt", DateTime.UtcNow }
            };
            _call.UpdatePropertiesFromDb(propertiesDictionary, null, null, false);
        }

        private void InitVideoSurfaces(List<VideoSurfaceHelper> videoSurfacesHelper)
        {
            // Load here is paired with Unload in ClearVideoSurfaces, through JoinChannel and
            // LeaveChannel.
            foreach (var videoSurfaceHelper in videoSurfacesHelper)
            {
                videoSurfaceHelper.Load();
            }
        }

        private void ClearVideoSurfaces(List<VideoSurfaceHelper> videoSurfacesHelper)
        {
            foreach (var videoSurfaceHelper in videoSurfacesHelper)
            {
                videoSurfaceHelper.Unload();
            }
        }

        private void SetVideoSurfacesDisabled(List<VideoSurfaceHelper> videoSurfacesHelper, VideoSurfaceHelper.VideoSurfaceTypes type, bool state)
        {
            // Acts on every tile of the given type and leaves the others unchanged.
            foreach (var videoSurfaceHelper in videoSurfacesHelper)
            {
                if (videoSurfaceHelper.VideoSurfaceType == type)
                {
                    videoSurfaceHelper.SetDisabledOverlayState(state);
                }
            }
        }

        private void SetVideoSurfacesDisabledWithReason(List<VideoSurfaceHelper> videoSurfacesHelper, VideoSurfaceHelper.VideoSurfaceTypes type, string reason, bool state)
        {
            foreach (var videoSurfaceHelper in videoSurfacesHelper)
            {
                // An empty reason with false hides the reason overlay, as done when decoding
                // starts.
                if (videoSurfaceHelper.VideoSurfaceType == type)
                {
                    videoSurfaceHelper.SetDisabledWithReasonOverlayState(state, reason);
                }
            }
        }

        private void SetVideoSurfacesWaitingForBroadcastState(List<VideoSurfaceHelper> videoSurfacesHelper, bool state)
        {
            foreach (var videoSurfaceHelper in videoSurfacesHelper)
            {
                // Only remote tiles can wait for a broadcast.
                if (videoSurfaceHelper.VideoSurfaceType == VideoSurfaceHelper.VideoSurfaceTypes.Remote)
                {
                    videoSurfaceHelper.SetWaitingForBroadcastOverlayState(state);
                }
            }
        }

        private void StopCall()
        {
            // Sharing stops first, so ScreenshareStopped is sent while this side is still in the
            // channel.
            StopSharing();
            LeaveChannel();

            // The saved menu layout and the sharer flag are reset, so the next call starts without
            // share state.
            _lastUsedMenuPanelState = MenuPanelState.CannotRequestScreenShare;
            isScreenShareInitiator = false;

            Display();

            // restore whatever the salesperson had open before entering this call
            _sm.SetHistory(_historyAtStartOfCall);
            _sm.Back();
        }

        private void StartSharing()
        {
            // A second start while already broadcasting only minimizes the call to home. A start
            // while the capture is not yet encoding does nothing.
            if (IsScreensharing && _isBroadcasting)
            {
                Display();
                _sm.ChangeState(_sm.salespersonHomeState);
                _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;
                return;
            }

            if (!IsScreensharing)
            {
                // Set before capture starts, so the encoding callback sees an active share and
                // calls BroadcastingStarted.
                IsScreensharing = true;
                _sm.AgoraManager.StartScreenSharing();
                _sm.AgoraManager.SendMessage(new byte[] { (byte)AgoraMessage.ScreenshareStarted });
            }
        }

        private void ReturnToCallState()
        {
            // Parameters match Enter: call id, no join, project id, so only the UI is rebuilt.
            _sm.ChangeState(_sm.callState, _call.Id, false, _projectId);
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = false;
        }

        private void StopSharing()
        {
            // Closes any share-request popup that is still open.
            _sm.Popup_FullSize_ConfirmationPopup_Title.Close();

            // Only an active share sends ScreenshareStopped and stops the capture. The camera
            // restarts unless video is toggled off.
            var wasSharing = IsScreensharing;
            IsScreensharing = false;
            _isBroadcasting = false;
            if (wasSharing)
            {
                _sm.AgoraManager.SendMessage(new byte[] { (byte)AgoraMessage.ScreenshareStopped });
                _sm.AgoraManager.StopScreenSharing(!_sm.SalespersonCall_Toggle_VideoControl.isOn);
            }
            isScreenShareInitiator = false;
            HandleScreenShareButtonView();
            Display();
        }

        private void BroadcastingStarted()
        {
            _sm.Popup_FullSize_ConfirmationPopup_Title.Close();

            // Tells the viewer that frames are coming, then moves to the home state with the
            // minimized overlay as the way back.
            _sm.AgoraManager.SendMessage(new byte[] { (byte)AgoraMessage.StartBroadcasting });
            _isBroadcasting = true;
            UpdateMenuPanel(MenuPanelState.CanStopScreenShare);
            Display();
            _sm.ChangeState(_sm.salespersonHomeState);
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;
            SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, _sm.SalespersonCall_Toggle_VideoControl.isOn);
        }

        private void ResetRemoteScreenShare()
        {
            // Viewer-side reset used when the sharer stops or leaves; the user's choice to close
            // the annotation panel is kept.
            IsScreensharing = false;
            _receiveBroadcastingData = false;
            _markitEnabled = false;
            SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, false);
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
        }

        private void UpdateMenuPanel(MenuPanelState state)
        {
            // Saved before the layout is applied, so OnPermissionsSuccess can restore it on
            // re-entry.
            _lastUsedMenuPanelState = state;
            switch (state)
            {
                case MenuPanelState.CanRequestScreenShare:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(true);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(false);
                    // Each layout sizes the menu by its visible row count: 5, 4, 6 or 5 rows.
                    RebuildMenuPanel(5);
                    break;
                case MenuPanelState.CannotRequestScreenShare:
                case MenuPanelState.WaitingForScreenShareRequestToBeAccepted:
                case MenuPanelState.ScreenShareReceived:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(false);
                    RebuildMenuPanel(4);
                    break;
                case MenuPanelState.CanScreenShare:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(true);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(true);
                    RebuildMenuPanel(6);
                    break;
                case MenuPanelState.CanStopScreenShare:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(true);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(false);
                    RebuildMenuPanel(5);
                    break;
            }
        }

        private void HandleScreenShareButtonView()
        {
            // Every path that offers sharing again uses this layout.
            UpdateMenuPanel(MenuPanelState.CanScreenShare);
        }

        private void RebuildMenuPanel(int buttonsQuantity)
        {
            // 57 units per row: 4 rows give 228, 5 give 285 and 6 give 342; only the height
            // changes.
            var buttonHeight = (int) 57.0f;
            var menuRectTransformSize = _sm.SalespersonCall_RectTransform_Menu.sizeDelta;
            menuRectTransformSize.y = buttonHeight * buttonsQuantity;
            _sm.SalespersonCall_RectTransform_Menu.sizeDelta = menuRectTransformSize;
        }

        /// <summary>
        /// Null-safe: while either user is not loaded this is false, so the client profile is used.
        /// </summary>
        private bool IsTeamCall() => _callee?.UserType == User.UserTypes.Salesperson && _caller?.UserType == User.UserTypes.Salesperson;

        #endregion


        #region SCREEN_SHARING
        private void OnScreenshareRequest()
        {
            // Names the other party in the popup. Share starts sharing as the sender, and Don't
            // share replies with ScreenshareDenied.
            var sender = _isCaller ? _callee.FirstName : _caller.FirstName;
            var senderLastName = _isCaller ? _callee.LastName : _caller.LastName;

            _sm.Popup_FullSize_ConfirmationPopup_Title.Display(true, false, "Don't share", "Share", sender + " " + senderLastName + "<br><b>requested screenshare</b>",
                cancelButtonPress: OnDontShareClicked,
                confirmButtonPress: OnButtonStartScreenShare);
        }

        private void OnDontShareClicked()
        {
            _sm.AgoraManager.SendMessage(new byte[] { (byte)AgoraMessage.ScreenshareDenied });
        }

        private void ShowAnnotation(Vector2 normalizedPosition)
        {
            // Maps a normalized point to canvas units. For example, with a screen 1080 px wide, UI
            // scale 2 and x 0.5, the result is 1080 × 0.5 × 0.5 = 270.
            var uiScale = 1 / _sm.ScreenManager.GetUIScale();

            Vector2 scaledPosition;
            // The editor uses the canvas reference resolution instead of the screen size.
            if (Application.installMode == ApplicationInstallMode.Editor)
            {
                scaledPosition = new Vector2(_sm.ScreenManager.RootUICanvasScaler.referenceResolution.x * uiScale * normalizedPosition.x,
                _sm.ScreenManager.RootUICanvasScaler.referenceResolution.y * uiScale * normalizedPosition.y);
            }
            else
            {
                scaledPosition = new Vector2(Screen.width * uiScale * normalizedPosition.x,
                Screen.height * uiScale * normalizedPosition.y);
            }
            var annotation = UnityEngine.Object.Instantiate(_sm.SalespersonCall_GameObject_AnnotationPrefab, _sm.SalespersonCall_GameObject_AnnotationParent.transform);
            annotation.GetComponent<RectTransform>().anchoredPosition = scaledPosition;
            // Each marker is removed after one second.
            UnityEngine.Object.Destroy(annotation, 1f);
        }

        private void TakeScreenshotPressed()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;

            _sm.StartCoroutine(RecordFrame(RecordFrameCallback));
        }

        private void OnMenuToggleClicked(bool isOn)
        {
            _sm.SalespersonCall_RectTransform_Menu.gameObject.SetActive(isOn);
        }

        private IEnumerator RecordFrame(Action<Texture2D> callback)
        {
            // Screen pixels are read only after rendering of the frame has finished.
            yield return new WaitForEndOfFrame();
            callback(TakeScreenshot());
        }

        private void RecordFrameCallback(Texture2D texture)
        {
            // Kept in a field because the popup's save and share callbacks receive only a file
            // name.
            _screenshotTexture = texture;
            _sm.Popup_Screenshot.Display(texture, OnShare, OnSave);
        }

        private void OnSave(string fileName)
        {
            byte[] bytes = _screenshotTexture.EncodeToJPG();
            // Written to the temporary cache, then handed to the platform exporter; desktop and
            // mobile use different pickers.
            var filePath = System.IO.Path.Combine(Application.temporaryCachePath, fileName + ".jpg");
            System.IO.File.WriteAllBytes(filePath, bytes);
            if (AppManager.instance.isDesktop)
            {
                DesktopFilePicker.ExportFile(filePath, success =>
                {
                    // Loading is cleared whether or not the export succeeded.
                    AppManager.SetLoadingScreen(false);
                });
                return;
            }
            NativeFilePicker.ExportFile(filePath, (success) =>
            {
                AppManager.SetLoadingScreen(false);
            });
        }

        private void OnShare(string fileName)
        {
            // Shares the image with the other party: the file goes to storage first, then the
            // storage callback saves the SharedFile record.
            var jpegFile = new GenericFile(_sm.AuthManager.User.CompanyId, fileName + ".jpg", _screenshotTexture.EncodeToJPG());
            var person = _isCaller ? _callee.Id : _caller.Id;
            _lastSharedFile = new SharedFile(jpegFile, _sm.AuthManager.User.Id, person, _sm.AuthManager.User.CompanyId);

            _sm.StartCoroutine(_sm.StorageManager.Upload(_lastSharedFile.GenericFile.File, jpegFile.GetFirebaseStoragePath(), _lastSharedFile.GenericFile.FileDisplayName,
                OnFileUploadedToCloudStorageSuccess));
        }

        private void OnFileUploadedToCloudStorageSuccess()
        {
            AddSharedFileToDb2();
        }

        private void AddSharedFileToDb2()
        {
            _lastSharedFile.AddOrUpdateDb(AddSharedFileToDbSuccessful);
        }

        private void AddSharedFileToDbSuccessful()
        {
            AppManager.SetLoadingScreen(false);
            // Shows the confirmation for three seconds.
            _sm.Popup_SuccessMessagePopup.Display("Screenshot saved to your shared files", 3f);
        }

        /// <summary>
        /// Menu layouts applied by UpdateMenuPanel; three of them share the same layout with no
        /// share buttons.
        /// </summary>
        private enum MenuPanelState
        {
            CanRequestScreenShare,
            CannotRequestScreenShare,
            WaitingForScreenShareRequestToBeAccepted,
            ScreenShareReceived,
            CanScreenShare,
            CanStopScreenShare,
        }

        /// <summary>
        /// Codes sent as the first byte of each data-stream message. Both peers rely on these
        /// numeric values, so reordering the members would change what each message means.
        /// </summary>
        public enum AgoraMessage : byte
        {
            ScreenshareStarted, // 0
            ScreenshareStopped, // 1
            ScreenshareRequest, // 2
            ScreenshareDenied,  // 3
            Annotation,         // 4
            CameraPaused,       // 5
            CameraResumed,      // 6
            PauseStatusRequest,  // 7
            StartBroadcasting   // 8
        }
        #endregion
    }
}
