/*
 * Runs one video call inside the app's state machine. On entry it checks camera and microphone
 * permissions and wires the call screen's controls. When asked to join, it fetches the call
 * record, the caller, the callee and the company through chained coroutines, resolves audio
 * recording consent, and joins the Agora channel. While joined, it reacts to Agora callbacks for
 * local and remote video state, users joining or going offline, and one-byte stream messages that
 * negotiate screen sharing, annotations and camera pause status. Static flags outlive each visit,
 * so the call keeps running behind a minimized overlay while chat, profile or home states are
 * shown.
 */
using Agora.Rtc;
using Firebase.Firestore;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aldalix;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    /// <summary>
    /// Fields such as _call, _caller, _callee, _isCaller and the remembered menu state are not
    /// cleared in Exit. A later Enter with the join flag false therefore works on the call that is
    /// still joined, instead of fetching and joining again.
    /// </summary>
    public class CallState : State
    {
        private AppStateMachine _sm;
        
        /// <summary>
        /// Taken from parameters[0] in Enter and used as the document id when the call is fetched.
        /// </summary>
        private string _callId;
        /// <summary>
        /// Only true when the caller of ChangeState passes true as the second parameter.
        /// ReturnToCallState passes false, so coming back from another screen never rejoins the
        /// channel.
        /// </summary>
        private bool _joinCall;
        
        /// <summary>
        /// Optional third parameter. When it is set, the message button opens the project group
        /// chat. It is also handed back through ReturnToCallState so it survives round trips.
        /// </summary>
        private string _projectId;

        /// <summary>
        /// These two flags, together with IsOnCall and IsScreensharing, decide in Display whether
        /// the minimized overlay is shown while another state is active.
        /// </summary>
        private bool _isMessaging = false;
        private bool _isViewingCustomerProfile = false;
        /// <summary>
        /// Each value chooses which of the three screenshare buttons are visible and how tall the
        /// menu is; see UpdateMenuPanel. The numeric values are not used anywhere in this code.
        /// </summary>
        private enum MenuPanelState
        {
            CanRequestScreenShare = 0,
            CannotRequestScreenShare = 1,
            WaitingForScreenShareRequestToBeAccepted = 2,
            ScreenShareReceived = 3,
            CanScreenShare = 4,
            CanStopScreenShare = 5
        }
        
        /// <summary>
        /// True on the side that sends its screen. It is set by the start button and cleared by the
        /// stop button, StopSharing and StopCall. While it is true, the viewer-only branches of the
        /// message and remote-video handlers return early.
        /// </summary>
        public static bool isScreenShareInitiator { get; private set; } = false;
        /// <summary>
        /// True on both peers during a share. The sender sets it in StartSharing and the viewer
        /// sets it on a ScreenshareStarted message. Being static, it is still readable after this
        /// state has exited.
        /// </summary>
        public static bool IsScreensharing = false;

        /// <summary>
        /// Stored by every UpdateMenuPanel call. OnPermissionsSuccess replays it so re-entering the
        /// call screen shows the same buttons as before.
        /// </summary>
        private MenuPanelState _lastUsedMenuPanelState = MenuPanelState.CannotRequestScreenShare;
        
        /// <summary>
        /// True from OnPermissionsSuccess until Exit, that is while the full call screen is active.
        /// Display hides the minimized overlay only in that case.
        /// </summary>
        private bool _isCallState = false;
        /// <summary>
        /// Set in JoinChannel and cleared in LeaveChannel. It keeps the overlay visible outside the
        /// call screen and makes late recording updates be ignored.
        /// </summary>
        public static bool IsOnCall = false;
        /// <summary>
        /// Sender side only: set in BroadcastingStarted once the screen source is actually
        /// encoding, and cleared in StopSharing. CheckForBroadcastingCor polls it.
        /// </summary>
        private bool _isBroadcasting = false;

        /// <summary>
        /// Holds the screenshot being shared so the upload success callback can write the same
        /// object to the database.
        /// </summary>
        private SharedFile _lastSharedFile;
        /// <summary>
        /// Viewer side: set by the StartBroadcasting message. While it is false during a share, a
        /// CameraResumed message shows the waiting overlay on the remote surfaces.
        /// </summary>
        private bool _receiveBroadcastingData = false;

        /// <summary>
        /// Once the viewer closes the annotation panel, later share events keep it hidden until
        /// LeaveChannel resets this flag.
        /// </summary>
        private bool _markitPanelClosedWithinCall = false;
        /// <summary>
        /// When true, taps on the shared-screen area are sent to the sender as Annotation messages.
        /// It is only set on the viewer side while the remote share is decoding.
        /// </summary>
        private bool _markitEnabled = false;

        /// <summary>
        /// Remembered so that a ScreenshareStarted message arriving after the remote video is
        /// already decoding can switch the viewer to the shared screen at once.
        /// </summary>
        private REMOTE_VIDEO_STATE _lastRemoteStateReceived;

        /// <summary>
        /// The first byte of every stream message sent or received here. Both peers compare the raw
        /// byte, so the numeric values must match on each side. Annotation messages carry eight
        /// more bytes.
        /// </summary>
        public enum AgoraMessage : byte
        {
            ScreenshareStarted = 0,
            ScreenshareStopped = 1,
            ScreenshareRequest = 2,
            ScreenshareDenied = 3,
            Annotation = 4,
            CameraPaused = 5,
            CameraResumed = 6,
            PauseStatusRequest = 7,
            StartBroadcasting = 8
        }

        #region Objects 

        /// <summary>
        /// Set by the fetch chain in FetchCallAndJoin and null before it. Several handlers
        /// dereference _caller and _callee without a null check, so they rely on the fetch having
        /// completed.
        /// </summary>
        private Call _call;
        private User _callee;
        private User _caller;
        /// <summary>
        /// True when the signed-in user is the caller. It selects the remote user everywhere: the
        /// callee when true, the caller otherwise.
        /// </summary>
        bool _isCaller;

        #endregion Objects 
        #region broadcast

        /// <summary>
        /// Seconds CheckForBroadcastingCor waits for _isBroadcasting before offering to stop or
        /// retry.
        /// </summary>
        private const float BroadcastWaitTime = 4f;
        /// <summary>
        /// Handle of the running broadcast check, so that StopBroadcastCheckCor can cancel it and
        /// at most one check is tracked at a time.
        /// </summary>
        private Coroutine _broadcastCheckCor;

        #endregion broadcast
        /// <summary>
        /// Last captured screenshot. OnSave and OnShare both encode it again to JPG.
        /// </summary>
        private Texture2D _screenshotTexture;
        
        // This state is on the navigation stack if we have joined a call from a push notification
        // We need to switch back to store the history on entering the state
        private Stack<State> _historyAtStartOfCall;
        /// <summary>
        /// Result of the consent flow. It is written to the participant entry in
        /// MarkParticipantJoined, and is false when the company could not be fetched.
        /// </summary>
        private bool _allowsRecording;

        public CallState(AppStateMachine stateMachine) : base("CallState", stateMachine)
        {
            this._sm = stateMachine;
        }

        /// <summary>
        /// Parameters are [0] the call id, turned to text with ToString, [1] an optional bool join
        /// flag, and [2] an optional project id string. A present value of another type makes the
        /// cast throw.
        /// </summary>
        public override void Enter()
        {
            base.Enter();
                    
            _callId = parameters[0].ToString();
            _joinCall = parameters.Length > 1 ? (bool) parameters[1] : false;
            _projectId = parameters.Length > 2 ? (string) parameters[2] : null;
           
            // Everything else in entering happens in these callbacks. Success wires the UI and
            // possibly joins the call; failure shows a popup that leaves the state.
            _sm.PermissionManager.CheckCallPermissions(OnPermissionsSuccess, OnPermissionsFailed);
        }

        /// <summary>
        /// Removes every listener that OnPermissionsSuccess adds, so repeated entries do not stack
        /// handlers. Agora event handlers and the minimized overlay listener stay attached, because
        /// the channel is only left through StopCall.
        /// </summary>
        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonCall_Canvas.enabled = false;
            _sm.SalespersonCall_Button_StopCall.onClick.RemoveListener(OnButtonStopCallClicked);
            _sm.SalespersonCall_Button_Message.onClick.RemoveListener(OnButtonMessageClicked);
            _sm.SalespersonCall_Toggle_AudioControl.onValueChanged.RemoveListener(OnToggleAudioControlChanged);
            _sm.SalespersonCall_Toggle_VideoControl.onValueChanged.RemoveListener(OnToggleVideoControlChanged);
            _sm.SalespersonCall_Button_TakeScreenshot.onClick.RemoveListener(TakeScreenshotPressed);
            _sm.SalespersonCall_Toggle_Menu.onValueChanged.RemoveListener(OnMenuToggleClicked);
            _sm.SalespersonCall_Button_SwitchCamera.onClick.RemoveListener(OnCameraSwitchClicked);

            // Cleared here so that Display calls made while another state is active show the
            // minimized overlay.
            _isCallState = false;

            _sm.SalespersonCall_Button_RequestScreenshare.onClick.RemoveListener(OnButtonRequestScreenShareClicked);
            _sm.SalespersonCall_Button_StartScreenshare.onClick.RemoveListener(OnButtonStartScreenShare);
            _sm.SalespersonCall_Button_StopScreenshare.onClick.RemoveListener(OnButtonStopScreenShare);
            _sm.SalespersonCall_Button_CustomerProfile.onClick.RemoveListener(OnButtonCustomerProfileClicked);
            _sm.SalespersonCall_Button_CloseMarkit.onClick.RemoveListener(OnCloseMarkitClicked);
            _sm.SalespersonCall_Button_GoToHomeView.onClick.RemoveListener(OnGoToHomePageClicked);
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.OnPointerClickNormalized.RemoveListener(OnPointerClickNormalized);

            _sm.SalespersonCall_RectTransform_Menu.gameObject.SetActive(false);
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.enabled = false;
        }

        /// <summary>
        /// Only the call id is required; the join flag and project id fall back to false and null.
        /// </summary>
        public override bool Validate()
        {
            return parameters.Length > 0;
        }

        /// <summary>
        /// Called both while the call screen is up and from other states after it has exited. It
        /// therefore chooses between the full screen and the minimized overlay, and refreshes the
        /// controls that depend on camera and share state.
        /// </summary>
        public override void Display()
        {
            base.Display();

            if (_isCallState)
            {
                _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = false;
            }
            else
            {
                _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = _isMessaging 
                                                                      || IsScreensharing 
                                                                      || _isViewingCustomerProfile
                                                                      || IsOnCall;
            }

            // The video toggle being on means the camera is off, because
            // OnToggleVideoControlChanged passes the negated value to ToggleVideo. In that case
            // the local surface shows its disabled overlay.
            if (_sm.SalespersonCall_Toggle_VideoControl.isOn)
            {
                SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, true);
            }
            UpdateSwitchCameraButtonVisibility();
            _sm.CustomerViewsCall_Canvas_SharingScreen.enabled = _isBroadcasting;

            // The sender cannot toggle its camera while sharing; CheckForBroadcasting hides the
            // same toggle as well.
            _sm.SalespersonCall_Toggle_VideoControl.gameObject.SetActive(!isScreenShareInitiator);
            // Hidden until the remote user is known, and for customers unless the remote user is a
            // salesperson.
            _sm.SalespersonCall_Button_CustomerProfile.gameObject.SetActive(CanOpenRemoteProfile());
        }

        private void UpdateSwitchCameraButtonVisibility()
        {
            // The switch camera button is only offered while the camera is running, that is while
            // the toggle is off.
            _sm.SalespersonCall_Button_SwitchCamera.gameObject.SetActive(!_sm.SalespersonCall_Toggle_VideoControl.isOn);
        }

        /// <summary>
        /// Runs after permissions are granted. It attaches the listeners that Exit removes,
        /// restores the menu and annotation panel, and then either shows the call already in
        /// progress or starts fetching and joining a new one.
        /// </summary>
        private void OnPermissionsSuccess()
        {
            AppManager.SetLoadingScreen(true);
            _sm.SalespersonCall_Button_TakeScreenshot.onClick.AddListener(TakeScreenshotPressed);
            _sm.SalespersonCall_Button_StopCall.onClick.AddListener(OnButtonStopCallClicked);
            _sm.SalespersonCall_Button_Message.onClick.AddListener(OnButtonMessageClicked);
            _sm.SalespersonCall_Toggle_AudioControl.onValueChanged.AddListener(OnToggleAudioControlChanged);
            _sm.SalespersonCall_Toggle_VideoControl.onValueChanged.AddListener(OnToggleVideoControlChanged);
            _sm.SalespersonCall_Toggle_Menu.onValueChanged.AddListener(OnMenuToggleClicked);
            _sm.SalespersonCall_Button_SwitchCamera.onClick.AddListener(OnCameraSwitchClicked);
            _sm.SalespersonCall_Button_CustomerProfile.onClick.AddListener(OnButtonCustomerProfileClicked);
            _sm.SalespersonCall_Button_StartScreenshare.onClick.AddListener(OnButtonStartScreenShare);
            _sm.SalespersonCall_Button_RequestScreenshare.onClick.AddListener(OnButtonRequestScreenShareClicked);
            _sm.SalespersonCall_Button_StopScreenshare.onClick.AddListener(OnButtonStopScreenShare);
            
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.OnPointerClickNormalized.AddListener(OnPointerClickNormalized);
            _sm.SalespersonCall_Button_CloseMarkit.onClick.AddListener(OnCloseMarkitClicked);
            _sm.SalespersonCall_Button_GoToHomeView.onClick.AddListener(OnGoToHomePageClicked);

            // The sender always gets the stop button; other users get the last menu state they
            // had.
            UpdateMenuPanel(isScreenShareInitiator ? MenuPanelState.CanStopScreenShare : _lastUsedMenuPanelState);
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.enabled = true;
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            _sm.SalespersonCall_RectTransform_Menu.gameObject.SetActive(false);
            // The annotation panel reopens only on the viewing side of an active share, and only
            // if the user has not closed it during this call.
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(IsScreensharing && !isScreenShareInitiator && !_markitPanelClosedWithinCall);

            _isCallState = true;

            // A false join flag means returning to a call that is already joined, so no fetch or
            // channel join happens.
            if (!_joinCall)
            {
                _sm.SalespersonCall_Canvas.enabled = true;
                AppManager.SetLoadingScreen(false);
                Display();
                return;
            }
            
            // A Stack built from a sequence pushes the items in order, so the last item enumerated
            // ends on top. Reversing first keeps the original top on top. StopCall restores this
            // snapshot so Back leaves the call to the screen that was current before it.
            _historyAtStartOfCall = new Stack<State>(_sm.GetHistory().Reverse());
            _joinCall = false;
            FetchCallAndJoin();
        }

        /// <summary>
        /// Fetches in sequence: the call (up to 3 attempts, 1 s apart), then the caller, the callee
        /// and the company. A failure at any of the first three steps calls Back without joining. A
        /// company failure still joins, with recording not allowed. The loading screen set in
        /// OnPermissionsSuccess stays on until ResolveConsentAndJoin or JoinCall hides it.
        /// </summary>
        private void FetchCallAndJoin()
        {
            _sm.StartCoroutine(FetchCallWithRetry(_callId, 3, 1f,
                call =>
                {
                    _call = call;

                    _sm.StartCoroutine(FetchUser(call.CallerId,
                        u =>
                        {
                            _caller = u;
                            // Compares ids, not object references, because the fetched user is a
                            // new instance.
                            _isCaller = _caller.Id == _sm.AuthManager.User.Id;

                            _sm.StartCoroutine(FetchUser(call.CalleeId,
                                calleeUser =>
                                {
                                    _callee = calleeUser;

                                    _sm.StartCoroutine(FetchCompany(call.CompanyId,
                                        company => ResolveConsentAndJoin(company),
                                        error =>
                                        {
                                            // Joining goes ahead without asking, with recording
                                            // consent stored as false.
                                            Debug.LogError($"Could not fetch call company, recording consent skipped: {error}");
                                            JoinCall(allowsRecording:false);
                                        })
                                    );
                                },
                                error => _sm.Back()));
                        },
                        error => _sm.Back()));
                },
                error => _sm.Back()));            
        }

        private void ResolveConsentAndJoin(Company company)
        {
            // The loading screen is hidden before the consent popup so the user can answer it.
            // JoinCall receives the consent result as its argument.
            AppManager.SetLoadingScreen(false);
            AudioRecordingConsentFlow.Resolve(_sm.AuthManager.User, company, _sm.Popup_ConfirmationPopup_AudioRecording, JoinCall);
        }

        /// <summary>
        /// Final step of the fetch chain. It needs _call to be set, because JoinChannel reads its
        /// token and id.
        /// </summary>
        private void JoinCall(bool allowsRecording)
        {
            _allowsRecording = allowsRecording;
            
            _sm.SalespersonCall_Canvas.enabled = true;
            JoinChannel();
            Display();
            AppManager.SetLoadingScreen(false);
        }

        /// <summary>
        /// Turns the callback-based GetWithTask into a single success or failure outcome. A result
        /// without an Id counts as not found. When no error text was given, a message naming the
        /// company id is reported instead.
        /// </summary>
        private IEnumerator FetchCompany(string companyId, Action<Company> onSuccess, Action<string> onFailure)
        {
            Company company = new Company(companyId);
            
            bool done = false;
            Company result = null;
            string errorMsg = null;

            yield return _sm.StartCoroutine(company.GetWithTask<Company>(
                c => { result = c; done = true; },
                e => { errorMsg = e; done = true; },
                listen: false, saveToCollection: true, dispatchEvent: true, maxRetries: 3));

            // Waits for one of the callbacks in case it fires after the inner coroutine has
            // finished.
            yield return new WaitUntil(() => done);

            if (result != null && !string.IsNullOrEmpty(result.Id))
                onSuccess?.Invoke(result);
            else
                onFailure?.Invoke(errorMsg ?? $"Company {companyId} not found.");
        }

        /// <summary>
        /// Both popup buttons end in _sm.Back, so the call state is left without joining.
        /// </summary>
        private void OnPermissionsFailed()
        {
            _sm.Popup_ConfirmationPopup_PermissionRequirement
                .Display(
                    false, 
                    false, 
                    "Cancel", 
                    "Settings",
                    "To join the video call, AxioAR needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.",
                    _sm.Back,
                    OpenSettingsClicked);
        }

        private void OpenSettingsClicked()
        {
            _sm.Back();
        }

        /// <summary>
        /// Retry fetching the call.
        /// </summary>
        private IEnumerator FetchCallWithRetry(string callId, int maxAttempts, float retryDelaySeconds, Action<Call> onSuccess, Action<string> onFailure)
        {
            // The error text persists across attempts, so a final failure reports the most recent
            // error, or a generic message when no attempt returned one.
            string lastError = null;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                bool finished = false;
                Call fetchedCall = null;
                // A fresh Call object is created for every attempt. Each GetWithTask also has its
                // own maxRetries of 3, so the total number of tries can exceed maxAttempts.
                Call requestedCall = new Call(callId);

                yield return _sm.StartCoroutine(requestedCall.GetWithTask<Call>(
                    result =>
                    {
                        fetchedCall = result;
                        finished = true;
                    },
                    error =>
                    {
                        lastError = error;
                        finished = true;
                    },
                    listen: false, saveToCollection: true, dispatchEvent: true, maxRetries: 3));
                
                yield return new WaitUntil(() => finished);
                
                // A null result or one with an empty Id, whether it came from an error or from a
                // missing document, falls through to the next attempt.
                if (fetchedCall != null && !string.IsNullOrEmpty(fetchedCall.Id))
                {
                    onSuccess?.Invoke(fetchedCall);
                    yield break;
                }

                // The delay only runs between attempts: with 3 attempts and 1 s, there are at most
                // two waits totalling 2 s.
                if (attempt < maxAttempts)
                    yield return new WaitForSeconds(retryDelaySeconds);
            }

            onFailure?.Invoke(lastError ?? $"Failed to fetch Call {callId} after {maxAttempts} tries.");
        }

        /// <summary>
        /// Same pattern as FetchCompany. Here saveToCollection is false, and a result with an empty
        /// Id is reported as a failure.
        /// </summary>
        private IEnumerator FetchUser(string userId, Action<User> onSuccess, Action<string> onFailure)
        {
            User user = new User(userId);
            
            bool done = false;
            User result = null;
            string errorMsg = null;

            yield return _sm.StartCoroutine(user.GetWithTask<User>(
                u => { result = u; done = true; },
                e => { errorMsg = e; done = true; },
                listen: false, saveToCollection : false, dispatchEvent: true, maxRetries: 3));

            yield return new WaitUntil(() => done);
            
            if (result != null && !string.IsNullOrEmpty(result.Id))
                onSuccess?.Invoke(result);
            else
                onFailure?.Invoke(errorMsg ?? $"CALL TEST: User {userId} not found.");
        }
        
        /// <summary>
        /// Resets the per-call flags and video surfaces, subscribes the Agora handlers that
        /// LeaveChannel removes, and joins the channel named by the call id with the call's token.
        /// </summary>
        private void JoinChannel()
        {
            SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, false);
            // No share can be requested until a remote user joins; OnUserJoined then switches the
            // menu.
            UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);
            
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.enabled = true;
            IsOnCall = true;
            // Starts listening to the call document so the recording indicators follow its
            // IsRecording value.
            StartObservingRecording();
            IsScreensharing = false;
            _isMessaging = false;
            _isViewingCustomerProfile = false;

            // Both surfaces start with the disabled overlay until the video state callbacks report
            // encoding or decoding. The pause message is also cleared from any earlier call.
            SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, true);
            SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, true);

            SetVideoSurfacesDisabledWithReason(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, "", false);
            
            InitVideoSurfaces(_sm.SalespersonCall_VideoSurfaces);
            
            // Added here rather than in OnPermissionsSuccess, so the overlay keeps working while
            // other states are active; LeaveChannel removes it.
            _sm.SalespersonCall_Button_MinimizedOverlay.onClick.AddListener(OnButtonMinimizedOverlayClicked);
            
            _sm.AgoraManager.OnError += OnAgoraError;
            _sm.AgoraManager.OnJoinChannelSuccess += OnJoinChannelSuccess;
            _sm.AgoraManager.OnRemoteVideoStateChanged += OnRemoteVideoStateChanged;
            _sm.AgoraManager.OnLocalVideoStateChanged += OnLocalVideoStateChanged;
            _sm.AgoraManager.OnUserOffline += OnUserOffline;
            _sm.AgoraManager.OnUserJoined += OnUserJoined;
            _sm.AgoraManager.OnStreamMessage += OnReceivedAgoraMessage;
            // The handlers are attached before the join call so that callbacks raised by joining
            // reach them.
            _sm.AgoraManager.JoinChannel(_call.AgoraToken, _call.Id);
            // Setting a Unity Toggle's isOn to a new value invokes onValueChanged. If either
            // toggle was on, its handler therefore unmutes the microphone or turns the camera back
            // on.
            _sm.SalespersonCall_Toggle_AudioControl.isOn = false;
            _sm.SalespersonCall_Toggle_VideoControl.isOn = false;
            _sm.AgoraManager.EnsureFrontCamera();
            // Keep screen on
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            
            Display();
        }
        
        /// <summary>
        /// Each update from the call document shows or hides both recording indicators. Updates
        /// that arrive after LeaveChannel has cleared IsOnCall are ignored.
        /// </summary>
        private void StartObservingRecording()
        {
            _call.GetAndListenForUpdates<Call>(
                onSuccess: updatedCall =>
                {
                    if (!IsOnCall)
                    {
                        return;
                    }
                    
                    bool showRecording = updatedCall.IsRecording;
                    SetRecordingIndicators(showRecording);
                },
                onFailure: error => Debug.LogError($"Could not observe call recording state: {error}"));
        }

        private void StopObservingRecording()
        {
            // _call may be null if no call was fetched; the indicators are hidden in either case.
            _call?.StopListening();
            SetRecordingIndicators(false);
        }

        private void SetRecordingIndicators(bool isRecording)
        {
            _sm.SalespersonCall_RecordingIndicator.SetActive(isRecording);
            _sm.SalespersonCall_RecordingIndicatorMinimized.SetActive(isRecording);
        }

        /// <summary>
        /// Mirrors JoinChannel. It clears the shared flags, stops observing recording, leaves
        /// Agora, marks the local user as left, unloads the surfaces, detaches every handler
        /// JoinChannel attached, and resets the per-call annotation and broadcast flags.
        /// </summary>
        private void LeaveChannel()
        {
            IsOnCall = false;
            IsScreensharing = false;
            _isMessaging = false;
            _isViewingCustomerProfile = false;

            StopObservingRecording();
            _sm.AgoraManager.LeaveChannel();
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
            StopBroadcastCheckCor();
            // Restore original timeout
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            _receiveBroadcastingData = false;
            _markitPanelClosedWithinCall = false;
            _markitEnabled = false;
        }

        /// <summary>
        /// Only confirming the popup runs StopCall; cancelling leaves the call untouched.
        /// </summary>
        private void OnButtonStopCallClicked()
        {
            _sm.Popup_ConfirmationPopup_Title
                .Display(
                    true, 
                    false, 
                    "End call",
                    "Don't do it",
                    "Are you sure you want to end this call?",
                    StopCall,
                    null,
                    true);
        }

        /// <summary>
        /// Opens chat while the call continues in the background. A project id selects the project
        /// group chat; otherwise customers open their own chat, and everyone else opens a
        /// one-to-one chat with the remote user. The overlay is enabled explicitly because Display
        /// hides it while the call screen is still the current state.
        /// </summary>
        private void OnButtonMessageClicked()
        {
            _isMessaging = true;
            Display();
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            _sm.SalespersonCall_Canvas.enabled = false;
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;
            if (_projectId != null)
            {
                _sm.ChangeState(_sm.projectGroupChatState, _projectId, false);
            }
            else
                if (IsLocalCustomer())
                {
                    _sm.ChangeState(_sm.customerChatState, false);
                }
                else
                {
                    // The chat partner is whichever participant is not the local user.
                    string remoteId = _isCaller ? _call.CalleeId : _call.CallerId;
                    _sm.ChangeState(_sm.salespersonChatState, remoteId, false);
                }

        }

        /// <summary>
        /// Picks the profile screen by role. Customers see the salesperson's profile, a call
        /// between two salespeople shows the team member profile, and any other case shows the
        /// client profile. The guard repeats CanOpenRemoteProfile because the button's visibility
        /// is only refreshed by Display.
        /// </summary>
        private void OnButtonCustomerProfileClicked()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;

            if (!CanOpenRemoteProfile())
            {
                return;
            }

            _isViewingCustomerProfile = true;
            Display();
            
            string remoteUserId = _isCaller ? _call.CalleeId : _call.CallerId;
            
            if (IsLocalCustomer())
            {
                _sm.ChangeState(_sm.customerProjectOverviewSalesProfileState, remoteUserId, false);
            }
            else if (IsTeamCall())
            {
                _sm.ChangeState(_sm.salespersonAdminTeamMembersProfileState, remoteUserId, false);
            }
            else
            {
                _sm.ChangeState(_sm.salespersonClientProfileState, remoteUserId, false);
            }
            
            _sm.SalespersonCall_Canvas.enabled = false;
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;
        }

         /// <summary>
         /// Hides the share buttons until the other peer answers: ScreenshareDenied or
         /// ScreenshareStopped restores them, and ScreenshareStarted replaces them.
         /// </summary>
         private void OnButtonRequestScreenShareClicked()
         {
             _sm.SalespersonCall_Toggle_Menu.isOn = false;
             UpdateMenuPanel(MenuPanelState.WaitingForScreenShareRequestToBeAccepted);
             _sm.AgoraManager.SendMessage(new[] { (byte)AgoraMessage.ScreenshareRequest });
         }

        /// <summary>
        /// Also used as the Share button of the incoming-request popup, so accepting a request
        /// makes this side the sender.
        /// </summary>
        private void OnButtonStartScreenShare()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            isScreenShareInitiator = true;
            StartSharing();
        }

        /// <summary>
        /// The initiator flag is cleared before StopSharing runs, and StopSharing sets the menu to
        /// CanScreenShare again through HandleScreenShareButtonView. OnUserOffline calls this
        /// method and then overrides the menu state.
        /// </summary>
        private void OnButtonStopScreenShare()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            isScreenShareInitiator = false;
            // There is a chance that remote state was update faster than remote screenshare，
            // so we cannot reset the busy state here, it needs to be handled separately
            UpdateMenuPanel(MenuPanelState.CanScreenShare);
            StopSharing();
        }

        private void OnGoToHomePageClicked()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            Display();
            // Leaves the call screen while the call stays joined; the overlay is turned on after
            // the state change.
            GoToHomeState();
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;
        }

        private void OnCloseMarkitClicked()
        {
            // Remembered for the rest of the call, so later decoding events do not reopen the
            // panel.
            _markitPanelClosedWithinCall = true;
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
        }
        /// <summary>
        /// A tap anywhere on the share area first closes an open menu. Only the viewer of a
        /// decoding share has _markitEnabled set, so only that side sends taps as annotations.
        /// </summary>
        private void OnPointerClickNormalized(Vector2 positionNormalized)
        {
            if (_sm.SalespersonCall_Toggle_Menu.isOn)
            {
                _sm.SalespersonCall_Toggle_Menu.isOn = false;
            }
            if (_markitEnabled)
            {
                // 1 byte message identifier, 4 bytes float for each component in vector
                byte[] messageAnnotation = new[] { (byte)AgoraMessage.Annotation }
                    .Concat(BitConverter.GetBytes(positionNormalized.x))
                    .Concat(BitConverter.GetBytes(positionNormalized.y))
                    .ToArray();
                _sm.AgoraManager.SendMessage(messageAnnotation);
            }
        }
        private void OnToggleAudioControlChanged(bool changed)
        {
            // The toggle being on means the microphone is muted.
            _sm.AgoraManager.MuteMicrophone(changed);
        }

        private void OnToggleVideoControlChanged(bool changed)
        {
            // Inverted: the toggle being on turns the video off.
            _sm.AgoraManager.ToggleVideo(!changed);
            UpdateSwitchCameraButtonVisibility();
        }

        private void OnCameraSwitchClicked()
        {
            _sm.AgoraManager.SwitchCamera();
        }
        
        private void OnButtonMinimizedOverlayClicked()
        {
            // Clears the messaging flag before Display and then re-enters the call state without
            // rejoining.
            _isMessaging = false;
            Display();
            ReturnToCallState();
        }

        /// <summary>
        /// Brings a peer who joins late up to date. The sender repeats ScreenshareStarted and, if
        /// already broadcasting, StartBroadcasting. Anyone else gets the menu that offers
        /// requesting or starting a share.
        /// </summary>
        private void OnUserJoined(RtcConnection connection, uint uid, int elapsed)
        {
            if (isScreenShareInitiator)
            {
                // let the other participant know you are screenshare initiator
                _sm.AgoraManager.SendMessage(new[] { (byte)AgoraMessage.ScreenshareStarted });
                if (_isBroadcasting)
                {
                    // Let the other participant know you are broadcasting already the data
                    _sm.AgoraManager.SendMessage(new[] { (byte)AgoraMessage.StartBroadcasting });
                }
            }
            else
            {
                // set the screenshare button view status
                HandleScreenShareButtonView();
            }
        }

        /// <summary>
        /// Marks the remote user as left in the call document on their behalf, ends any share in
        /// either direction, and disables share requests.
        /// </summary>
        private void OnUserOffline(RtcConnection connection, uint uid, USER_OFFLINE_REASON_TYPE reason)
        {
            MarkParticipantLeft(_isCaller ? _callee.Id : _caller.Id);
            if (isScreenShareInitiator)
            {
                // automatically stop screensharing when the other user goes offline
                OnButtonStopScreenShare();
            }
            else
            {
                if (IsScreensharing)
                {
                    ResetRemoteScreenShare();
                }
            }
            // Runs last, so it overrides the CanScreenShare state that the stop path sets.
            UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);
        }

        /// <summary>
        /// Works in two passes over the first byte. The first pass handles pause status and
        /// annotations for both roles. The second pass returns early for the sender and handles
        /// share negotiation for the viewer. CameraResumed matches in both passes: the first clears
        /// the pause message, and the second, during a share, shows the waiting overlay until
        /// StartBroadcasting has arrived.
        /// </summary>
        private void OnReceivedAgoraMessage(RtcConnection connection, uint remoteUid, int streamId, byte[] data, uint length, ulong sentTs)
        {
            if (data[0] == (byte)AgoraMessage.PauseStatusRequest)
            {
                // Replies with this side's current pause state so the asker can show or clear its
                // pause message.
                byte[] cameraStatusResponse = _sm.AgoraManager.IsPaused ? 
                    new[] { (byte)AgoraMessage.CameraPaused}: 
                    new[] { (byte)AgoraMessage.CameraResumed };
                _sm.AgoraManager.SendMessage(cameraStatusResponse);
            }
            else if (data[0] == (byte)AgoraMessage.CameraResumed)
            {
                SetVideoSurfacesDisabledWithReason(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, "", false);
            }
            else if (data[0] == (byte)AgoraMessage.CameraPaused)
            {
                SetVideoSurfacesDisabledWithReason(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, 
                                                   $"Hold tight! {(_isCaller ? _callee.FullName : _caller.FullName)} will be back soon...", true);
            }
            
            if (_sm.AgoraManager.CallLogs)
            {
                Debug.Log($"[Call] Received message {(AgoraMessage)data[0]} and isScreenShareInitiator: {isScreenShareInitiator} ");
            }
            
            if (data[0] == (byte)AgoraMessage.Annotation)
            {
                // Offsets 1 and 5 match the nine-byte layout built in OnPointerClickNormalized.
                float x = BitConverter.ToSingle(data, 1);
                float y = BitConverter.ToSingle(data, 5);
                Vector2 normalizedPosition = new Vector2(x, y);
                // Annotations are shown on both sides, including the sender, whose screen is being
                // shared.
                ShowAnnotation(normalizedPosition);
            }

            if (isScreenShareInitiator)
            {
                return;
            }
            
            // A share announced by the peer. The menu is left alone if this side is itself
            // broadcasting. Otherwise requests are disabled until the remote video decodes.
            if (data[0] == (byte)AgoraMessage.ScreenshareStarted)
            {
                // screenshare started
                IsScreensharing = true;

                if (_isBroadcasting)
                {
                    return;
                }
                
                UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);

                // check if receiver already received video before sharing a screenshare
                if (_lastRemoteStateReceived == REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_DECODING)
                {
                    // The screen image is already arriving, so the viewer switches straight to the
                    // shared view and enables annotations.
                    SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, false);
                    UpdateMenuPanel(MenuPanelState.ScreenShareReceived);
                    _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(!_markitPanelClosedWithinCall);
                    _markitEnabled = true;
                }
            }
            else if (data[0] == (byte)AgoraMessage.ScreenshareStopped)
            {
                // screenshare stopped
                ResetRemoteScreenShare();
                // Clears the viewer's share state and offers share buttons again.
                HandleScreenShareButtonView();
            }
            else if (data[0] == (byte)AgoraMessage.ScreenshareDenied)
            {
                // screenshare denied
                HandleScreenShareButtonView();
            }
            else if (data[0] == (byte)AgoraMessage.CameraResumed)
            {
                // Only relevant to a viewer during an active share; otherwise the first pass has
                // already handled it.
                if (!IsScreensharing || isScreenShareInitiator)
                {
                    return;
                }
                SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, !_receiveBroadcastingData);
            }
            // Message is sent by the initiator when broadcasting data, so the receiver knows he enabled the broadcasting id and can keep the feed alive
            else if (data[0] == (byte)AgoraMessage.StartBroadcasting)
            {
                // From now on, resumed-camera messages no longer bring back the waiting overlay.
                _receiveBroadcastingData = true;
                SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, !_receiveBroadcastingData);
            }
            else if (data[0] == (byte)AgoraMessage.ScreenshareRequest)
            {
                // Shows the accept-or-decline popup to the user who was asked to share.
                OnScreenshareRequest();
            }
        }
        
        private void OnAgoraError(int code, string message)
        {
           // Only the error code is logged; the message text is not used.
           Debug.Log(code);
        }

        /// <summary>
        /// For the camera source, the stopped and encoding states drive the local disabled overlay.
        /// For the primary screen source during a share, encoding means broadcasting really
        /// started, while stopped or failed returns to the call screen and ends the share.
        /// </summary>
        private void OnLocalVideoStateChanged(VIDEO_SOURCE_TYPE source, LOCAL_VIDEO_STREAM_STATE state, LOCAL_VIDEO_STREAM_ERROR errorCode)
        {
            bool isScreenSource = source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY;
            switch (state)
            {
                case LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_STOPPED:
                    if(!isScreenSource)
                    {
                        SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, true);
                    }

                    if ((isScreenSource) && IsScreensharing)
                    {
                        ReturnToCallState();
                        StopSharing();
                    }
                    break;
                case LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_ENCODING:
                    if (!isScreenSource)
                    {
                        // Even while encoding, the overlay stays on if the user has turned the
                        // camera off with the toggle.
                        SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, 
                                                 _sm.SalespersonCall_Toggle_VideoControl.isOn);
                    }

                    if ((isScreenSource) && IsScreensharing)
                    {
                        BroadcastingStarted();
                    }
                    break;

                 case LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_FAILED:
                     if (source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY && IsScreensharing)
                     {
                         // Since the call is already started this is interpreted as user denied screenshare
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

        /// <summary>
        /// The first switch updates the remote surfaces for every user. The second part, skipped on
        /// the sending side, decides how a viewer's share UI follows the remote video state.
        /// </summary>
        private void OnRemoteVideoStateChanged(RtcConnection connection, uint remoteUid, REMOTE_VIDEO_STATE state, REMOTE_VIDEO_STATE_REASON reason, int elapsed)
        {
            Debug.Log("Connection with UUid " + remoteUid + " changed state to " + state + " because of " + reason);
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
                    // Freezing caused by the remote app moving to the background shows a pause
                    // message with the remote user's name. Other freeze reasons change nothing.
                    if (reason == REMOTE_VIDEO_STATE_REASON.REMOTE_VIDEO_STATE_REASON_SDK_IN_BACKGROUND)
                    {
                        SetVideoSurfacesDisabledWithReason(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, 
                                                           $"Hold tight! {(_isCaller ? _callee.FullName : _caller.FullName)} will be back soon...", true);
                    }
                    break;
                case REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_FAILED:
                    break;
            }

            if (_sm.AgoraManager.CallLogs)
            {
                Debug.Log($"[Call] Received Remote state {state}, reason {reason} and isScreenShareInitiator: {isScreenShareInitiator} ");
            }

            // Stored before the sender returns early, so a later ScreenshareStarted check sees the
            // latest state.
            _lastRemoteStateReceived = state;
            
            if (isScreenShareInitiator)
            {
                return;
            }

            // During a share, a stopped remote stream interrupts the view and turns annotations
            // off, and decoding shows the shared screen with annotations on. With no share, any
            // remote state change resets the waiting overlay, offers share buttons and hides the
            // annotation panel.
            if (IsScreensharing)
            {
                if (state == REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_STOPPED)
                {
                    // Interrupt screenshare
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
                SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, false);
                HandleScreenShareButtonView();
                _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
                _markitEnabled = false;
            }
        }
        
        private void OnJoinChannelSuccess(RtcConnection rtcConnection, int elapsed)
        {
            Debug.Log("Joined channel " + rtcConnection.channelId + " successfully");
            // The local Agora uid is written to the call document, since it is only known after
            // the join succeeds.
            MarkParticipantJoined(rtcConnection.localUid);
        }
        
        /// <summary>
        /// Dotted field paths update only this user's entry under Participants, leaving the other
        /// participants untouched. ArrayUnion adds the uid only if it is not already present, so
        /// AgoraUids collects each uid used across rejoins, while AgoraUid holds the latest one.
        /// Nothing is written when no call was fetched.
        /// </summary>
        private void MarkParticipantJoined(uint agoraUid)
        {
            if (_call == null)
            {
                return;
            }

            string userId = _sm.AuthManager.User.Id;
            string prefix = $"Participants.{userId}";

            Dictionary<string, object> changes = new Dictionary<string, object>
            {
                { $"{prefix}.AgoraUid", agoraUid },
                { $"{prefix}.AgoraUids", FieldValue.ArrayUnion(agoraUid) },
                { $"{prefix}.JoinedAt", System.DateTime.UtcNow },
                { $"{prefix}.HasLeft", false },
                { $"{prefix}.AllowsRecording", _allowsRecording }
            };
            _call.UpdatePropertiesFromDb(changes);
        }
        
        /// <summary>
        /// Called for the local user from LeaveChannel and for the remote user from OnUserOffline.
        /// It does nothing without a call or with an empty user id.
        /// </summary>
        private void MarkParticipantLeft(string userId)
        {
            if (_call == null || string.IsNullOrEmpty(userId))
            {
                return;
            }
            
            string prefix = $"Participants.{userId}";
            Dictionary<string, object> changes = new Dictionary<string, object>
            {
                { $"{prefix}.HasLeft", true },
                { $"{prefix}.LeftAt", System.DateTime.UtcNow }
            };
            _call.UpdatePropertiesFromDb(changes);
        }

        private void InitVideoSurfaces(List<VideoSurfaceHelper> videoSurfacesHelper)
        {
            foreach (VideoSurfaceHelper videoSurfaceHelper in videoSurfacesHelper)
            {
                // Each surface is loaded before the channel join so both local and remote views
                // can be bound.
                videoSurfaceHelper.Load();
            }
        }
        
        private void ClearVideoSurfaces(List<VideoSurfaceHelper> videoSurfacesHelper)
        {
            foreach (VideoSurfaceHelper videoSurfaceHelper in videoSurfacesHelper)
            {
                // Counterpart of InitVideoSurfaces, run when the channel is left.
                videoSurfaceHelper.Unload();
            }
        }
        
        /// <summary>
        /// Applies the disabled overlay only to surfaces of the given type; the others keep their
        /// state.
        /// </summary>
        private void SetVideoSurfacesDisabled(List<VideoSurfaceHelper> videoSurfacesHelper, 
                                              VideoSurfaceHelper.VideoSurfaceTypes type, 
                                              bool state)
        {
            foreach (VideoSurfaceHelper videoSurfaceHelper in videoSurfacesHelper)
            {
                if (videoSurfaceHelper.VideoSurfaceType == type)
                {
                    videoSurfaceHelper.SetDisabledOverlayState(state);
                }
            }
        }

        /// <summary>
        /// The reason text is shown with the overlay. An empty reason with state false clears the
        /// pause message.
        /// </summary>
        private void SetVideoSurfacesDisabledWithReason(List<VideoSurfaceHelper> videoSurfacesHelper,
                                                        VideoSurfaceHelper.VideoSurfaceTypes type, 
                                                        string reason,
                                                        bool state)
        {
            foreach (VideoSurfaceHelper videoSurfaceHelper in videoSurfacesHelper)
            {
                if (videoSurfaceHelper.VideoSurfaceType == type)
                {
                    videoSurfaceHelper.SetDisabledWithReasonOverlayState(state, reason);
                }
            }
        }
        
        /// <summary>
        /// Only remote surfaces can wait for a broadcast, so this method has no type parameter.
        /// </summary>
        private void SetVideoSurfacesWaitingForBroadcastState(List<VideoSurfaceHelper> videoSurfacesHelper,
                                                              bool state)
        {
            foreach (VideoSurfaceHelper videoSurfaceHelper in videoSurfacesHelper)
            {
                if (videoSurfaceHelper.VideoSurfaceType == VideoSurfaceHelper.VideoSurfaceTypes.Remote)
                {
                    videoSurfaceHelper.SetWaitingForBroadcastOverlayState(state);
                }
            }
        }

        /// <summary>
        /// Sharing is stopped first so the ScreenshareStopped message is sent while still in the
        /// channel. The menu memory and initiator flag are reset so the next call starts clean. The
        /// history snapshot is restored before Back so the user returns to the screen they were on
        /// before the call.
        /// </summary>
        private void StopCall()
        {
            StopSharing();
            LeaveChannel();
            _lastUsedMenuPanelState = MenuPanelState.CannotRequestScreenShare;
            isScreenShareInitiator = false;
            Display();
            _sm.SetHistory(_historyAtStartOfCall);
            _sm.Back();
        }
        
        /// <summary>
        /// Also the Retry action of the broadcast popup. If no share is active, it starts Agora
        /// screen sharing, tells the peer and starts the check. If sharing has started but no
        /// broadcast has been seen yet, it only restarts the check. If already broadcasting, it
        /// minimizes the call and goes home.
        /// </summary>
        private void StartSharing()
        {
            if (!IsScreensharing || !_isBroadcasting)
            {
                if (!IsScreensharing)
                {
                    IsScreensharing = true;
                    _sm.AgoraManager.StartScreenSharing();
                    // let the other participant know you are screenshare initiator
                    _sm.AgoraManager.SendMessage(new[] { (byte)AgoraMessage.ScreenshareStarted });
                }
                CheckForBroadcasting();
            }
            else
            {
                Display();
                GoToHomeState();
                _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;
            }
        }

        /// <summary>
        /// Re-enters the call state with the join flag false, so Enter reuses the joined channel,
        /// and passes the project id back.
        /// </summary>
        private void ReturnToCallState()
        {
            _sm.ChangeState(_sm.callState, _call.Id, false, _projectId);
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = false;
        }

        private void GoToHomeState()
        {
            // The home screen depends on the local user's role.
            if (IsLocalCustomer()) // Customer view
            {
                _sm.ChangeState(_sm.customerHomeState);
            }
            else // Salesperson view
            {
                _sm.ChangeState(_sm.salespersonHomeState);
            }
        }
        
        /// <summary>
        /// Can be called when no share is active. It always cancels the check, closes both popups,
        /// clears the share flags and refreshes the menu, but it only messages the peer and stops
        /// Agora sharing if a share was running.
        /// </summary>
        private void StopSharing()
        {
            StopBroadcastCheckCor();
            _sm.Broadcasting_Popup.ForceHide();
            _sm.Popup_ConfirmationPopup_Title.Close();
            // Captured before the flag is cleared, so the stop message and Agora stop depend on
            // the state at entry.
            bool wasSharing = IsScreensharing;
            IsScreensharing = false;
            _isBroadcasting = false;
            
            if (wasSharing)
            {
                _sm.AgoraManager.SendMessage(new[] { (byte)AgoraMessage.ScreenshareStopped });
                // The reset argument is true when the camera is on, that is when the video toggle
                // is off.
                _sm.AgoraManager.StopScreenSharing(resetTransmissionDimensions: (!_sm.SalespersonCall_Toggle_VideoControl.isOn));
            }
            isScreenShareInitiator = false;
            HandleScreenShareButtonView();
            Display();
        }
        
        /// <summary>
        /// Runs when the primary screen source starts encoding during a share. It closes the
        /// waiting popups, tells the viewer the broadcast is live, and sets _isBroadcasting, which
        /// ends the check coroutine on its next frame. It then minimizes the call to the home
        /// screen.
        /// </summary>
        private void BroadcastingStarted()
        {
            _sm.Broadcasting_Popup.ForceHide();
            _sm.Popup_ConfirmationPopup_Title.Close();
            
            _sm.AgoraManager.SendMessage(new[] { (byte)AgoraMessage.StartBroadcasting });

            _isBroadcasting = true;
            UpdateMenuPanel(MenuPanelState.CanStopScreenShare);
            Display();
            GoToHomeState();
            _sm.SalespersonCall_Canvas_MinimizedOverlay.enabled = true;
            // Reapplies the local disabled overlay from the toggle, which is on when the camera is
            // off.
            SetVideoSurfacesDisabled(_sm.SalespersonCall_VideoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, _sm.SalespersonCall_Toggle_VideoControl.isOn);
        }
        
        /// <summary>
        /// Viewer-side teardown of a remote share: the flags are cleared, the waiting overlay is
        /// removed and the annotation panel is hidden. The menu is left to the caller.
        /// </summary>
        private void ResetRemoteScreenShare()
        {
            IsScreensharing = false;
            _receiveBroadcastingData = false;
            _markitEnabled = false;
            SetVideoSurfacesWaitingForBroadcastState(_sm.SalespersonCall_VideoSurfaces, false);
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each state shows between zero and two of the request, start and stop buttons. The menu
        /// height is four base buttons plus the visible ones: CanScreenShare shows two buttons for
        /// 6, CanRequestScreenShare and CanStopScreenShare show one for 5, and the rest show none
        /// for 4. No enum value reaches the default branch.
        /// </summary>
        private void UpdateMenuPanel(MenuPanelState state)
        {
            _lastUsedMenuPanelState = state;
            switch (state)
            {
                default:
                    break;
                case MenuPanelState.CanRequestScreenShare:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(true);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(false);
                    RebuildMenuPanel(buttonsQuantity :5);
                    break;
                case MenuPanelState.CannotRequestScreenShare:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(false);
                    RebuildMenuPanel(buttonsQuantity :4);
                    break;
                case MenuPanelState.WaitingForScreenShareRequestToBeAccepted:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(false);
                    RebuildMenuPanel(buttonsQuantity :4);
                    break;
                case MenuPanelState.ScreenShareReceived:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(false);
                    RebuildMenuPanel(buttonsQuantity :4);
                    break;
                case MenuPanelState.CanScreenShare:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(true);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(true);
                    RebuildMenuPanel(buttonsQuantity :6);
                    break;
                case MenuPanelState.CanStopScreenShare:
                    _sm.SalespersonCall_Button_RequestScreenshare.gameObject.SetActive(false);
                    _sm.SalespersonCall_Button_StopScreenshare.gameObject.SetActive(true);
                    _sm.SalespersonCall_Button_StartScreenshare.gameObject.SetActive(false);
                    RebuildMenuPanel(buttonsQuantity :5);
                    break;
            }
        }

        private void HandleScreenShareButtonView()
        {
            // Always selects the state that shows both the request and the start buttons.
            UpdateMenuPanel(MenuPanelState.CanScreenShare);
        }

        private void RebuildMenuPanel(int buttonsQuantity)
        {
            // The height is set to 180 units per button, so 6 buttons give 1080 and 4 give 720.
            // The width is left unchanged.
            const int sizePerButton = 180;
            // each button has the same height
            Vector2 newSize = _sm.SalespersonCall_RectTransform_Menu.sizeDelta;
            newSize.y = sizePerButton * buttonsQuantity;
            _sm.SalespersonCall_RectTransform_Menu.sizeDelta = newSize;
        }

        private bool IsTeamCall()
        {
            // False if either user has not been fetched yet.
            return _callee?.UserType == User.UserTypes.Salesperson && _caller?.UserType == User.UserTypes.Salesperson;
        }

        private bool IsLocalCustomer()
        {
            return _sm.AuthManager.User.UserType == User.UserTypes.Customer;
        }

        private bool CanOpenRemoteProfile()
        {
            // Returns false before the remote user is fetched. Non-customers can open any remote
            // profile, while customers can only open a salesperson's.
            User remoteUser = _isCaller ? _callee : _caller;
            if (remoteUser == null)
            {
                return false;
            }

            return !IsLocalCustomer() || remoteUser.UserType == User.UserTypes.Salesperson;
        }

        /// <summary>
        /// Share runs OnButtonStartScreenShare, which makes this side the sender. Don't share sends
        /// ScreenshareDenied back.
        /// </summary>
        private void OnScreenshareRequest()
        {
            string requestUserName = _isCaller ? $"{_callee.FirstName}" : $"{_caller.FirstName}";
            string requestUserLastName = _isCaller ? $"{_callee.LastName}" : $"{_caller.LastName}";
            _sm.Popup_ConfirmationPopup_Title
                .Display(
                    true, 
                    false, 
                    "Don't share",
                    "Share",
                    $"{requestUserName} {requestUserLastName}<br><b>requested screenshare</b>",
                    OnDontShareClicked,
                    OnButtonStartScreenShare);
        }

        private void OnDontShareClicked()
        {
            _sm.AgoraManager.SendMessage(new[] { (byte)AgoraMessage.ScreenshareDenied });
        }

        private void ShowAnnotation(Vector2 normalizedPosition)
        {
            // Converts the normalized tap into canvas units by dividing screen size by the UI
            // scale. With a 1080×1920 screen and UI scale 2, scale is 0.5, and (0.25, 0.5) becomes
            // (135, 480). The editor uses a fixed 1080×1920 size instead of the window size.
            float scale = 1f / _sm.ScreenManager.GetUIScale();
            Vector2 denormalizedPosition;
            if (Application.installMode == ApplicationInstallMode.Editor)
            {
                denormalizedPosition = new Vector2(1080*scale * normalizedPosition.x, 1920*scale * normalizedPosition.y);
            }
            else
            {
                denormalizedPosition = new Vector2(Screen.width*scale * normalizedPosition.x, Screen.height*scale * normalizedPosition.y);
            }
            GameObject annotation = UnityEngine.Object.Instantiate(_sm.CustomerViewsCall_GameObject_AnnotationPrefab,
                _sm.CustomerViewsCall_GameObject_AnnotationParent.transform);
            annotation.GetComponent<RectTransform>().anchoredPosition = denormalizedPosition;
            // Each marker is removed one second after it appears.
            UnityEngine.Object.Destroy(annotation, 1f);
        }
        
        private void CheckForBroadcasting()
        {
            // The broadcasting popup stays open until BroadcastingStarted or StopSharing hides it.
            // The camera toggle is hidden for the sender.
            _sm.Broadcasting_Popup.Open();
            _sm.SalespersonCall_Toggle_VideoControl.gameObject.SetActive(false);
            // Cancels any earlier check before starting a new one, so a retry restarts the full
            // wait.
            StopBroadcastCheckCor();
            _broadcastCheckCor = _sm.StartCoroutine(CheckForBroadcastingCor());
        }

        /// <summary>
        /// Adds up frame time until BroadcastWaitTime (4 s) passes, which is about 240 frames at 60
        /// fps, and exits early once _isBroadcasting is set. On timeout it offers Stop sharing or
        /// Retry, which run StopSharing or StartSharing.
        /// </summary>
        private IEnumerator CheckForBroadcastingCor()
        {
            float elapsedTime = 0f;
    
            while (elapsedTime < BroadcastWaitTime)
            {
                elapsedTime += Time.deltaTime;
                if (_isBroadcasting)
                {
                    StopBroadcastCheckCor();
                    yield break;
                }
                yield return null;
            }
            
            _sm.Popup_ConfirmationPopup_Title
                .Display(
                    true, 
                    false, 
                    "Stop sharing",
                    "Retry",
                    "It seems that broadcasting wasn't started using the iOS Control Center",
                    StopSharing,
                    StartSharing);
            
            // Clears the stored handle so later calls start from a null handle.
            StopBroadcastCheckCor();
        }

        private void StopBroadcastCheckCor()
        {
            if (_broadcastCheckCor is null)
            {
                return;
            }
            
            // Stopping and nulling lets later checks test the handle for null.
            _sm.StopCoroutine(_broadcastCheckCor);
            _broadcastCheckCor = null;
        }

        private void TakeScreenshotPressed()
        {
            // Closing the menu first deactivates it through OnMenuToggleClicked before the
            // capture.
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            _sm.StartCoroutine(RecordFrame(RecordFrameCallback));
        }
        
        private void OnMenuToggleClicked(bool isOn)
        {
            _sm.SalespersonCall_RectTransform_Menu.gameObject.SetActive(isOn);
        }

        private IEnumerator RecordFrame(Action<Texture2D> callback)
        {
            // The capture is taken at the end of the frame, after rendering has completed.
            yield return new WaitForEndOfFrame();
            callback(ScreenshotUtility.TakeScreenshot());
        }

        private void RecordFrameCallback(Texture2D texture)
        {
            // Kept so the popup's save and share callbacks can encode the same image.
            _screenshotTexture = texture;
            _sm.Popup_Screenshot.Display(texture,OnShare, OnSave);
        }

        /// <summary>
        /// Writes a JPG named after the chosen file name to the temporary cache, replacing any file
        /// with that name, then hands it to the desktop or native exporter. Both export callbacks
        /// only hide the loading screen, whether the export succeeded or not.
        /// </summary>
        private void OnSave(string fileName)
        {
            byte[] screenshotData = _screenshotTexture.EncodeToJPG();
            string screenshotTempPath = Path.Combine(Application.temporaryCachePath, fileName +".jpg");
            File.WriteAllBytes(screenshotTempPath, screenshotData);
            
            if (AppManager.instance.isDesktop)
            {
                DesktopFilePicker.ExportFile(screenshotTempPath, success =>
                {
                    AppManager.SetLoadingScreen(false);
                });
            }
            else
            {
                NativeFilePicker.ExportFile(screenshotTempPath, success =>
                {
                    AppManager.SetLoadingScreen(false);
                });
            }
        }

        /// <summary>
        /// The file is stored under the local user's company and sent to the remote user. Uploading
        /// it to cloud storage comes first, and the database record is only written after a
        /// successful upload.
        /// </summary>
        private void OnShare(string fileName)
        {
            GenericFile file = new GenericFile(_sm.AuthManager.User.CompanyId, fileName +".jpg", _screenshotTexture.EncodeToJPG());
            string receiverUserId = _isCaller ? _callee.Id : _caller.Id;
            _lastSharedFile = new SharedFile(file, _sm.AuthManager.User.Id, receiverUserId, _sm.AuthManager.User.CompanyId);
            
            _sm.StartCoroutine(_sm.StorageManager.Upload(_lastSharedFile.GenericFile.File, file.GetFirebaseStoragePath(), 
                                                        _lastSharedFile.GenericFile.FileDisplayName, OnFileUploadedToCloudStorageSuccess
            ));
        }

        private void OnFileUploadedToCloudStorageSuccess()
        {
            // update db
            AddSharedFileToDb2();
        }

        private void AddSharedFileToDb2()
        {
            // No failure callback is passed, so only success is acted on.
            _lastSharedFile.AddOrUpdateDb(AddSharedFileToDbSuccessful, null);
        }

        private void AddSharedFileToDbSuccessful()
        {
            // Final step of sharing a screenshot: hides the loading screen and shows a
            // three-second success message.
            AppManager.SetLoadingScreen(false);
            _sm.Popup_SuccessMessagePopup.Display("Screenshot saved to your shared files", 3f);
        }
    }
}
