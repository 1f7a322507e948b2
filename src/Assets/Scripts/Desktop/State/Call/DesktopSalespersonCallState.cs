/*
 * Runs the salesperson side of a desktop video call. It fills the shared call base class with the
 * salesperson canvas, buttons and toggles, and adds the screen-share menu, the customer-profile
 * shortcut and Markit click annotations. The two parties coordinate screen sharing through Agora
 * data messages whose first byte is an AgoraMessage type. The remote video state and those
 * messages together decide what the menu offers, whether the waiting overlay shows, and whether
 * clicks are sent as annotations. UpdateMenuPanel saves the last menu state so that re-entering
 * the state restores it. Exit removes the listeners that OnPermissionsSuccess adds.
 */
using DG.Tweening;
using System;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using Agora.Rtc;
using System.Text;
using Unity.Collections.LowLevel.Unsafe;
using RecordEnums;
using App;

namespace Desktop
{
    public class DesktopSalespersonCallState : DesktopCallState
    {
        protected Button button_RequestShareScreen;
        protected Button button_CustomerProfile;

        /// <summary>
        /// Survives Exit so OnPermissionsSuccess can restore the last menu layout; StopCall resets
        /// it so a new call starts with no share buttons.
        /// </summary>
        private MenuPanelState _lastUsedMenuPanelState = MenuPanelState.CannotRequestScreenShare;

        /// <summary>
        /// True while this side started the screen share; most remote-driven handlers return early
        /// while it is set, because this side is then the sender, not the viewer.
        /// </summary>
        private bool screenShareInitiator;
        /// <summary>
        /// Set by REMOTE_SCREENSHARING_ENABLE; a later REMOTE_SCREENSHARING_DISABLE shows the
        /// waiting overlay only while this is false. Cleared on SCREENSHARING_END and on
        /// LeaveChannel.
        /// </summary>
        private bool receiveBroadcastingData;
        /// <summary>
        /// Once the user closes Markit it stays hidden for the rest of the call, even when the
        /// remote share resumes decoding; LeaveChannel clears it.
        /// </summary>
        private bool markitPanelClosedWithinCall;
        /// <summary>
        /// Gates OnPointerClickNormalized, so annotation clicks are only sent while the remote
        /// share is decoding.
        /// </summary>
        private bool markitEnabled;
        /// <summary>
        /// Set when remote video stops during a remote share; SCREENSHARING_END resets the menu and
        /// Markit panel only when it is set.
        /// </summary>
        private bool customerJustTriggeredScreenshare;

        /// <summary>
        /// Stored so that a LOCAL_IS_SCREENSHARING message arriving after the remote video already
        /// decodes can still open Markit and enable annotations.
        /// </summary>
        private REMOTE_VIDEO_STATE lastRemoteStateReceived;


        public DesktopSalespersonCallState(DesktopStateMachine stateMachine) : base("DesktopSalespersonCallState", stateMachine)
        {
            _sm = stateMachine;
        }


        /// <summary>
        /// Assigns the salesperson widgets to the base-class fields before
        /// base.OnPermissionsSuccess runs, and adds this class's listeners after that call.
        /// </summary>
        protected override void OnPermissionsSuccess()
        {
            canvas = _sm.SalespersonCall_Canvas;
            videoSurfaces = _sm.SalespersonCall_VideoSurfaces;

            canvas_SharingScreen = _sm.SalespersonCall_Canvas_SharingScreen;
            canvas_MinimizedRemoteFeed = _sm.SalespersonCall_Canvas_MinimizedOverlay;

            button_MinimizedRemoteFeed = _sm.SalespersonCall_Button_MinimizedOverlay;
            button_StopCall = _sm.SalespersonCall_Button_StopCall;
            button_Message = _sm.SalespersonCall_Button_Message;
            button_CustomerProfile = _sm.SalespersonCall_Button_CustomerProfile;

            toggle_AudioOff = _sm.SalespersonCall_Toggle_AudioControl;
            toggle_VideoOff = _sm.SalespersonCall_Toggle_VideoControl;
            toggle_Menu = _sm.SalespersonCall_Toggle_Menu;

            rectTransform_menuPanel = _sm.SalespersonCall_RectTransform_Menu;

            button_RequestShareScreen = _sm.SalespersonCall_Button_RequestScreenshare;
            button_StartShareScreen = _sm.SalespersonCall_Button_StartScreenshare;
            button_StopShareScreen = _sm.SalespersonCall_Button_StopScreenshare;

            button_TakeScreenshot = _sm.SalespersonCall_Button_TakeScreenshot;

            base.OnPermissionsSuccess();

            button_CustomerProfile.onClick.AddListener(OnButtonCustomerProfileClicked);
            button_StartShareScreen.onClick.AddListener(OnButtonStartScreenShare);
            button_RequestShareScreen.onClick.AddListener(OnButtonRequestScreenShareClicked);
            button_StopShareScreen.onClick.AddListener(OnButtonStopScreenShare);

            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.OnPointerClickNormalized.AddListener(OnPointerClickNormalized);

            _sm.SalespersonCall_ClickableRectTransform_MenuClose.OnPointerClickNormalized.AddListener(OnPointerClickOutsideMenu);

            _sm.SalespersonCall_Button_CloseMarkit.onClick.AddListener(OnCloseMarkitClicked);

            _sm.SalespersonCall_Button_GoToHomeView.onClick.AddListener(OnGoToHomePageClicked);

            // While this side is sharing, the menu offers Stop; otherwise it returns to the layout
            // saved before the last Exit.
            UpdateMenuPanel(screenShareInitiator? MenuPanelState.CanStopScreenShare : _lastUsedMenuPanelState);

            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.enabled = true;

            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            _sm.SalespersonCall_RectTransform_Menu.gameObject.SetActive(false);

            // Markit shows only when viewing a share started by the other party and not closed
            // earlier in this call.
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(isScreensharing && !screenShareInitiator && !markitPanelClosedWithinCall);
        }

        /// <summary>
        /// The four button fields are assigned only in OnPermissionsSuccess, so they are checked
        /// before their listeners are removed; the state-machine widgets are used directly.
        /// </summary>
        public override void Exit()
        {
            base.Exit();

            if (button_RequestShareScreen)
            {
                button_RequestShareScreen.onClick.RemoveListener(OnButtonRequestScreenShareClicked);
            }

            if (button_StartShareScreen)
            {
                button_StartShareScreen.onClick.RemoveListener(OnButtonStartScreenShare);
            }

            if (button_StopShareScreen)
            {
                button_StopShareScreen.onClick.RemoveListener(OnButtonStopScreenShare);
            }

            if (button_CustomerProfile)
            {
                button_CustomerProfile.onClick.RemoveListener(OnButtonCustomerProfileClicked);
            }

            _sm.SalespersonCall_Button_CloseMarkit.onClick.RemoveListener(OnCloseMarkitClicked);
            _sm.SalespersonCall_Button_GoToHomeView.onClick.RemoveListener(OnGoToHomePageClicked);
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.OnPointerClickNormalized.RemoveListener(OnPointerClickNormalized);
            _sm.SalespersonCall_ClickableRectTransform_MenuClose.OnPointerClickNormalized.RemoveListener(OnPointerClickOutsideMenu);
            
            _sm.SalespersonCall_RectTransform_Menu.gameObject.SetActive(false);
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);

            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.enabled = false;
        }

        public override void Display()
        {
            base.Display();
            
            if (toggle_VideoOff)
            { //toggle video off should be hidden at all times on the salesperson view while the salesperson is sharing the screen.
                toggle_VideoOff.gameObject.SetActive(!screenShareInitiator);
            }
        }
        
        /// <summary>
        /// A fresh channel starts with no waiting overlay and no share buttons; OnUserJoined later
        /// shows the buttons that fit the call type.
        /// </summary>
        protected override void JoinChannel()
        {
            SetVideoSurfacesWaitingForBroadcastState(videoSurfaces, false);
            
            UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);
            _sm.SalespersonCall_ClickableRectTransform_ShareScreenAnnotations.enabled = true;
            base.JoinChannel();
        }
        
        /// <summary>
        /// Clears per-call viewer flags so that the next call can show Markit again and starts with
        /// annotations off.
        /// </summary>
        protected override void LeaveChannel()
        {
            base.LeaveChannel();
            receiveBroadcastingData = false;
            markitPanelClosedWithinCall = false;
            markitEnabled = false;
        }

        #region Buttons handling

        /// <summary>
        /// Hides the full call canvas behind the minimized feed, then opens the project group chat
        /// when the call has a project, otherwise a direct chat with the other party (the callee if
        /// this side called, else the caller).
        /// </summary>
        protected override void OnButtonMessageClicked()
        {
            base.OnButtonMessageClicked();
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            DisableSalespersonModes();
            canvas.enabled = false;
            canvas_MinimizedRemoteFeed.enabled = true;

            if (projectId != null)
                _sm.ChangeState(_sm.projectGroupChatState, projectId, false);
            else
                _sm.ChangeState(_sm.salespersonChatState, IsCaller ? call.CalleeId : call.CallerId, false);
        }

        /// <summary>
        /// A call between two salespeople opens the team member profile; any other call opens the
        /// client profile of the other party.
        /// </summary>
        private void OnButtonCustomerProfileClicked()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            isViewingCustomerProfile = true;
            Display();
            
            if (IsTeamCall())
            {
                _sm.ChangeState(_sm.salespersonAdminTeamMembersProfileState, IsCaller ? call.CalleeId : call.CallerId, false);
            }
            else
            {
                _sm.ChangeState(_sm.salespersonClientProfileState, IsCaller ? call.CalleeId : call.CallerId, false);
            }
            
            DisableSalespersonModes();
            
            canvas.enabled = false;
            canvas_MinimizedRemoteFeed.enabled = true;
        }

        /// <summary>
        /// Hides every share button while the request is pending; the reply comes back as
        /// REMOTE_SCREENSHARING_ACCEPT_REQUEST or REMOTE_SCREENSHARING_REQUEST_DISMISS in
        /// OnReceivedAgoraMessage.
        /// </summary>
        private void OnButtonRequestScreenShareClicked()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            UpdateMenuPanel(MenuPanelState.WaitingForScreenShareRequestToBeAccepted);
            _sm.AgoraManager.SendMessage(new byte[1] { (byte)AgoraMessage.LOCAL_SCREENSHARING_REQUEST });
        }

        /// <summary>
        /// Sets the initiator flag before StartSharing, so remote-state and message handlers treat
        /// this side as the sender from then on.
        /// </summary>
        private void OnButtonStartScreenShare()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            screenShareInitiator = true;
            StartSharing();
        }

        /// <summary>
        /// Sets CanScreenShare directly, but StopSharing then calls HandleScreenShareButtonView,
        /// which shows CanRequestScreenShare instead when the call is not a team call.
        /// </summary>
        private void OnButtonStopScreenShare()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            screenShareInitiator = false;
            UpdateMenuPanel(MenuPanelState.CanScreenShare);
            StopSharing();
        }

        #endregion
        #region Share Screen And Channel Connection
        /// <summary>
        /// The first call, while not yet sharing, starts Agora screen capture, announces
        /// LOCAL_IS_SCREENSHARING and returns. A call while sharing but not yet broadcasting does
        /// nothing. Only when both flags are true does it move to the home view with the minimized
        /// feed; on the first start BroadcastingStarted does that itself.
        /// </summary>
        protected override void StartSharing()
        {
            if (!isScreensharing || !_isBroadcasting)
            {
                if (!(isScreensharing))
                { //we're the initiator
                    isScreensharing = true;
                    _sm.AgoraManager.StartScreenSharing();
                    _sm.AgoraManager.SendMessage(new byte[1] { (byte)AgoraMessage.LOCAL_IS_SCREENSHARING });
                }

                return;
            }
            Display();
            _sm.ChangeState(_sm.salespersonHomeState);
            canvas_MinimizedRemoteFeed.enabled = true;
        }

        /// <summary>
        /// Once the broadcast is live, the menu offers Stop and the UI moves to the home view with
        /// the minimized remote feed. The local surface's disabled state then follows the video-off
        /// toggle.
        /// </summary>
        protected override void BroadcastingStarted()
        {
            base.BroadcastingStarted();
            _isBroadcasting = true;
            UpdateMenuPanel(MenuPanelState.CanStopScreenShare);
            Display();
            _sm.ChangeState(_sm.salespersonHomeState);
            canvas_MinimizedRemoteFeed.enabled = true;

            SetVideoSurfacesDisabled(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, toggle_VideoOff.isOn);
        }

        private void OnGoToHomePageClicked()
        {
            _sm.SalespersonCall_Toggle_Menu.isOn = false;
            Display();
            _sm.ChangeState(_sm.salespersonHomeState);
            canvas_MinimizedRemoteFeed.enabled = true;
        }

        /// <summary>
        /// Clears the initiator flag after the base stop so that HandleScreenShareButtonView and
        /// Display see this side as no longer sharing.
        /// </summary>
        protected override void StopSharing()
        {
            base.StopSharing();
            screenShareInitiator = false;
            HandleScreenShareButtonView();
            Display();
        }
        #endregion
        /// <summary>
        /// A click outside the open menu only closes it.
        /// </summary>
        private void OnPointerClickOutsideMenu(UnityEngine.Vector2 positionNormalized)
        {
            if (_sm.SalespersonCall_Toggle_Menu.isOn)
            {
                _sm.SalespersonCall_Toggle_Menu.isOn = false;
            }
        }

        /// <summary>
        /// Any click first closes the menu, and it is sent only while annotations are enabled. The
        /// message is 9 bytes: the type byte, then the 4-byte float x and the 4-byte float y in
        /// BitConverter byte order. The receiver reads them back at offsets 1 and 5.
        /// </summary>
        private void OnPointerClickNormalized(UnityEngine.Vector2 positionNormalized)
        {
            if (_sm.SalespersonCall_Toggle_Menu.isOn)
            {
                _sm.SalespersonCall_Toggle_Menu.isOn = false;
            }

            if (!markitEnabled)
            {
                return;
            }
            
            // messageName holds the x coordinate's bytes and messagePosition the y coordinate's.
            byte[] messageName = BitConverter.GetBytes(positionNormalized.x);
            byte[] messagePosition = BitConverter.GetBytes(positionNormalized.y);
            
            byte[] annotationMessage = new byte[] { (byte)AgoraMessage.SCREENSHARING_ANNOTATIONS }.Concat(messageName).Concat(messagePosition).ToArray();
            _sm.AgoraManager.SendMessage(annotationMessage);
        }

        /// <summary>
        /// Once the other party is present, the share buttons that fit the call type appear.
        /// </summary>
        protected override void OnUserJoined(RtcConnection connection, uint uid, int elapsed)
        {
            base.OnUserJoined(connection, uid, elapsed);
            HandleScreenShareButtonView();
        }

        /// <summary>
        /// If this side was sharing, it stops as if Stop were clicked; the final update then hides
        /// every share button and overrides the state that stop left.
        /// </summary>
        protected override void OnUserOffline(RtcConnection connection, uint uid, USER_OFFLINE_REASON_TYPE reason)
        {
            base.OnUserOffline(connection, uid, reason);
            if (screenShareInitiator)
            {
                OnButtonStopScreenShare();
            }
            UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);
        }

        protected override void OnLocalVideoStateChanged(VIDEO_SOURCE_TYPE source, LOCAL_VIDEO_STREAM_STATE state, LOCAL_VIDEO_STREAM_ERROR errorCode)
        {
            base.OnLocalVideoStateChanged(source, state, errorCode);
            if(_sm.AgoraManager.CallLogs)
                UnityEngine.Debug.Log($"[Salesperson Call] Received local state {state}, source {source} and screenShareInitiator: {screenShareInitiator} ");
        }
        
        /// <summary>
        /// The state is recorded before the initiator check, so it is kept even while this side
        /// shares. During a remote share, STOPPED shows the waiting overlay, hides share options
        /// and turns annotations off. DECODING shows the feed, opens Markit unless it was closed
        /// and turns annotations on. With no remote share, the overlay, Markit and annotations are
        /// reset.
        /// </summary>
        protected override void OnRemoteVideoStateChanged(RtcConnection connection, uint remoteUid, REMOTE_VIDEO_STATE state, REMOTE_VIDEO_STATE_REASON reason, int elapsed)
        {
            base.OnRemoteVideoStateChanged(connection, remoteUid, state, reason, elapsed);
            if(_sm.AgoraManager.CallLogs)
                UnityEngine.Debug.Log($"[Salesperson Call] Received Remote state {state}, reason {reason} and screenShareInitiator: {screenShareInitiator} ");
            
            lastRemoteStateReceived = state;
            if (screenShareInitiator)
            {
                return;
            }

            if (isScreensharing || screenShareInitiator)
            {
                if(state == REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_STOPPED)
                {
                    customerJustTriggeredScreenshare = true;
                    SetVideoSurfacesWaitingForBroadcastState(videoSurfaces, true);
                    UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);
                    markitEnabled = false;
                }
                else if(state == REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_DECODING)
                {
                    SetVideoSurfacesWaitingForBroadcastState(videoSurfaces, false);
                    UpdateMenuPanel(MenuPanelState.ScreenShareReceived);
                    _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(!markitPanelClosedWithinCall);
                    markitEnabled = true;
                }
            }
            else
            {
                SetVideoSurfacesWaitingForBroadcastState(videoSurfaces, false);
                HandleScreenShareButtonView();
                _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
                markitEnabled = false;
            }
        }

        /// <summary>
        /// Annotations are handled before the initiator check, so the sharer also sees the viewer's
        /// marks. Every other message type is ignored while this side is the initiator.
        /// </summary>
        protected override void OnReceivedAgoraMessage(RtcConnection connection, uint remoteUid, int streamId, byte[] data, uint length, ulong sentTs)
        {
            base.OnReceivedAgoraMessage(connection, remoteUid, streamId, data, length, sentTs);
            if(_sm.AgoraManager.CallLogs)
                UnityEngine.Debug.Log($"[Salesperson Call] Received message {(AgoraMessage)data[0]} and screenShareInitiator: {screenShareInitiator} ");

            if (data[0] == (byte)AgoraMessage.SCREENSHARING_ANNOTATIONS)
            {
                // Offsets 1 and 5 match the 9-byte layout built in OnPointerClickNormalized.
                float positionNormalizedX = BitConverter.ToSingle(data, 1);
                float positionNormalizedY = BitConverter.ToSingle(data, 5);
                var position = new UnityEngine.Vector2(positionNormalizedX, positionNormalizedY);
                ShowAnnotation(position);
            }
            
            if(screenShareInitiator)
                return;

            if (data[0] == (byte)AgoraMessage.LOCAL_IS_SCREENSHARING)
            {
                //this data[0] means that we received a message from the other party we are connected in a call with. So this is a remote message. That means remote is isScreensharing.
                isScreensharing = true;
                // If this side already broadcasts, only the flag is recorded and the menu is left
                // unchanged.
                if (_isBroadcasting) return;

                UpdateMenuPanel(MenuPanelState.CannotRequestScreenShare);
                if(lastRemoteStateReceived == REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_DECODING)
                {
                    //since remote user is screen sharing, this means that the remote user has a broadcasting videoSurface enabled
                    //also, we open the Markit panel since a customer starts sharing.
                    SetVideoSurfacesWaitingForBroadcastState(videoSurfaces, false);
                    UpdateMenuPanel(MenuPanelState.ScreenShareReceived);

                    _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(!markitPanelClosedWithinCall);
                    markitEnabled = true;
                }
            }
            else if (data[0] == (byte)AgoraMessage.SCREENSHARING_END)
            {
                // The overlay always clears; the menu and Markit reset only if remote video had
                // stopped during the share.
                isScreensharing = false;
                receiveBroadcastingData = false;
                SetVideoSurfacesWaitingForBroadcastState(videoSurfaces, false);
                if (!customerJustTriggeredScreenshare)
                {
                    return;
                }
                HandleScreenShareButtonView();
                _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
                markitEnabled = false;
            }
            else if (data[0] == (byte)AgoraMessage.REMOTE_SCREENSHARING_REQUEST_DISMISS)
            {
                // After the other party declines, the share buttons return so that a new request
                // can be made.
                HandleScreenShareButtonView();
            }
            else if (data[0] == (byte)AgoraMessage.REMOTE_SCREENSHARING_DISABLE)
            {
                // Applies only to a viewer of a remote share; the overlay then shows unless an
                // ENABLE message came earlier.
                if(!isScreensharing || screenShareInitiator) //we are not a viewer
                    return;
                
                SetVideoSurfacesWaitingForBroadcastState(videoSurfaces, !receiveBroadcastingData);
            }
            else if (data[0] == (byte)AgoraMessage.REMOTE_SCREENSHARING_ENABLE)
            {
                // Setting the flag first makes the next call always hide the overlay.
                receiveBroadcastingData = true;
                SetVideoSurfacesWaitingForBroadcastState(videoSurfaces, !receiveBroadcastingData);
            }
            else if (data[0] == (byte)AgoraMessage.REMOTE_SCREENSHARING_ACCEPT_REQUEST)
            {
                // The popup's Share button starts this side's share directly.
                OnScreenshareRequest(); //we display a message asking for the screen share
            }
        }
        
        private void DisableSalespersonModes()
        {
            _sm.SalespersonCall_Canvas.enabled = false;
            canvas.enabled = false;
        }
        
        /// <summary>
        /// Sharing stops before the channel is left, and the saved menu state is reset before
        /// Display, so the next entry shows no share buttons.
        /// </summary>
        protected override void StopCall()
        {
            StopSharing();
            LeaveChannel();
            _lastUsedMenuPanelState = MenuPanelState.CannotRequestScreenShare;
            screenShareInitiator = false;
            Display();
            base.StopCall();
        }
        
        /// <summary>
        /// Re-enters this state for the same call and project and hides the minimized feed, since
        /// the full call canvas returns.
        /// </summary>
        protected override void ReturnToCallState()
        {
            base.ReturnToCallState();
            _sm.ChangeState(_sm.salespersonCallState, call.Id, false, projectId);
            canvas_MinimizedRemoteFeed.enabled = false;
        }
        
        /// <summary>
        /// Each case sets the three share buttons and sizes the menu at four rows plus one per
        /// visible share button. For example, CanScreenShare shows Request and Start, which gives 6
        /// rows.
        /// </summary>
        private void UpdateMenuPanel(MenuPanelState state)
        {
            _lastUsedMenuPanelState = state;
            switch (state)
            {
                case MenuPanelState.CanRequestScreenShare:
                    button_RequestShareScreen.gameObject.SetActive(true);
                    button_StopShareScreen.gameObject.SetActive(false);
                    button_StartShareScreen.gameObject.SetActive(false);
                    RebuildMenuPanel(5);
                    break;
                case MenuPanelState.CannotRequestScreenShare:
                    button_RequestShareScreen.gameObject.SetActive(false);
                    button_StopShareScreen.gameObject.SetActive(false);
                    button_StartShareScreen.gameObject.SetActive(false);
                    RebuildMenuPanel(4);
                    break;
                case MenuPanelState.WaitingForScreenShareRequestToBeAccepted:
                    button_RequestShareScreen.gameObject.SetActive(false);
                    button_StopShareScreen.gameObject.SetActive(false);
                    button_StartShareScreen.gameObject.SetActive(false);
                    RebuildMenuPanel(4);
                    break;
                case MenuPanelState.ScreenShareReceived:
                    button_RequestShareScreen.gameObject.SetActive(false);
                    button_StopShareScreen.gameObject.SetActive(false);
                    button_StartShareScreen.gameObject.SetActive(false);
                    RebuildMenuPanel(4);
                    break;
                case MenuPanelState.CanScreenShare:
                    button_RequestShareScreen.gameObject.SetActive(true);
                    button_StopShareScreen.gameObject.SetActive(false);
                    button_StartShareScreen.gameObject.SetActive(true);
                    RebuildMenuPanel(6);
                    break;
                case MenuPanelState.CanStopScreenShare:
                    button_RequestShareScreen.gameObject.SetActive(false);
                    button_StopShareScreen.gameObject.SetActive(true);
                    button_StartShareScreen.gameObject.SetActive(false);
                    RebuildMenuPanel(5);
                    break;
            }
        }
        /// <summary>
        /// A team call can start sharing directly as well as request; a customer call can only
        /// request.
        /// </summary>
        private void HandleScreenShareButtonView()
        {
            if (IsTeamCall())
            {
                UpdateMenuPanel(MenuPanelState.CanScreenShare);
            }
            else
            {
                UpdateMenuPanel(MenuPanelState.CanRequestScreenShare);
            }
        }
        
        /// <summary>
        /// False when either party is missing or either is not a salesperson.
        /// </summary>
        private bool IsTeamCall()
        {
            return callee?.UserType == User.UserTypes.Salesperson && caller?.UserType == User.UserTypes.Salesperson;
        }

        private void OnCloseMarkitClicked()
        {
            markitPanelClosedWithinCall = true;
            _sm.SalespersonCall_Panel_Markit.gameObject.SetActive(false);
        }

        /// <summary>
        /// Only the height changes, at 57 units per row; for example, 5 rows give 285.
        /// </summary>
        private void RebuildMenuPanel(int buttonsQuantity)
        {
            int menuButtonHeight = 57;
            var newSizeDelta = _sm.SalespersonCall_RectTransform_Menu.sizeDelta;
            newSizeDelta.y = menuButtonHeight * buttonsQuantity;
            _sm.SalespersonCall_RectTransform_Menu.sizeDelta = newSizeDelta;
        }

        /// <summary>
        /// Names the other party in the popup. Share starts sharing from this side; Don't share
        /// sends a dismiss so the other party's buttons reset.
        /// </summary>
        protected virtual void OnScreenshareRequest()
        {
            String firstName = IsCaller ? callee.FirstName : caller.FirstName;
            String lastName = IsCaller ? callee.LastName : caller.LastName;

            _sm.Popup_FullSize_ConfirmationPopup_Title.Display
            (
                showX: true, twoButtons: false, "Don't share", "Share", firstName + " " + lastName + "<br><b>requested screenshare</b>", OnDontShareClicked, OnButtonStartScreenShare, false
            );
        }

        private void OnDontShareClicked()
        {
            _sm.AgoraManager.SendMessage(new byte[1] { (byte)AgoraMessage.REMOTE_SCREENSHARING_REQUEST_DISMISS });
        }

        private enum MenuPanelState
        {
            CanRequestScreenShare,
            CannotRequestScreenShare,
            WaitingForScreenShareRequestToBeAccepted,
            ScreenShareReceived,
            CanScreenShare,
            CanStopScreenShare
        }
    }
}
