/*
 * CustomerCallState runs the customer's side of a call. Once permissions succeed, it takes the
 * customer's canvas, buttons and toggles from the state machine and adds share-screen, go-home and
 * tap listeners; Exit removes them again. To share the screen, StartSharing launches the iOS
 * broadcast extension outside the editor, sets isScreensharing and sends a one-byte Agora message
 * to the peer; BroadcastingStarted then sets _isBroadcasting and leaves for the home page. The
 * first byte of each incoming data message picks its handling. Display keeps the sharing UI in
 * step with isScreensharing.
 */
using System;
using Agora.Rtc;
using App;
using Cysharp.Threading.Tasks;
using Firebase.Firestore;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Pairs a video surface with the aspect ratio fitter that sizes it; [Serializable] lets Unity
/// serialize the two public fields where this type is used.
/// </summary>
[Serializable]
public class VideoSurfaceEntity
{
    public VideoSurface VideoSurface;
    public AspectRatioFitter AspectRatioFitter;
}

namespace App
{
    #region Class CustomerCallState
    public class CustomerCallState : CallState
    {
        #region Variables
        /*
         * Internal variables
         */
        protected CustomVideoSurface videoSurface_DummyLocalFeed;
        #endregion Variables

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stateMachine"></param>
        public CustomerCallState(AppStateMachine stateMachine) : base("CustomerCallState", stateMachine)
        {
            _sm = stateMachine;
        }

        #region Private Methods

        /// <summary>
        /// When the object that is using this state enters the state
        /// </summary>
        public override void Enter()
        {
            base.Enter();
        }


        /// <summary>
        /// Permissions success
        /// </summary>
        protected override void OnPermissionsSuccess()
        {
            // These controls are assigned before the base call, so any use of them during the base
            // setup finds the customer-view controls.
            canvas                        = _sm.CustomerViewsCall_Canvas;
            videoSurfaces                 = _sm.CustomerViewsCall_VideoSurfaces;
            canvas_SharingScreen          = _sm.CustomerViewsCall_Canvas_SharingScreen;
            canvas_MinimizedRemoteFeed    = _sm.CustomerViewsCall_Canvas_MinimizedOverlay;
            button_MinimizedRemoteFeed    = _sm.CustomerViewsCall_Button_MinimizedOverlay;
            button_StopCall               = _sm.CustomerViewsCall_Button_StopCall;
            button_Message                = _sm.CustomerViewsCall_Button_Message;
            button_StartShareScreen       = _sm.CustomerViewsCall_Button_ShareScreen;
            button_TakeScreenshot         = _sm.CustomerViewsCall_Button_TakeScreenshot;
            button_SwitchCamera           = _sm.CustomerViewsCall_Button_SwitchCamera;
            toggle_AudioOff               = _sm.CustomerViewsCall_Toggle_AudioControl;
            toggle_VideoOff               = _sm.CustomerViewsCall_Toggle_VideoControl;
            videoSurface_DummyLocalFeed   = _sm.CustomerViewsCall_DummyCustomerFeed;
            toggle_Menu                   = _sm.CustomerViewsCall_Toggle_Menu;
            rectTransform_menuPanel       = _sm.CustomerViewsCall_RectTransform_Menu;
            base.OnPermissionsSuccess();

            button_StopShareScreen        = _sm.CustomerViewsCall_Button_StopSharingScreen;

            // The listeners added here are removed in Exit; each extra run of this method without
            // an Exit would stack a duplicate handler.
            button_StartShareScreen.onClick.AddListener(OnButtonShareClicked);
            button_StopShareScreen.onClick.AddListener(OnButtonStopSharingClicked);
            _sm.CustomerViewsCall_Button_GoHome.onClick.AddListener(GoToHomePage);
            
            // A tap anywhere on the clickable area is routed to OnPointerClickNormalized, which
            // only closes the menu.
            _sm.CustomerViewsCall_ClickableRectTransform.OnPointerClickNormalized.AddListener(OnPointerClickNormalized);
            
            // The camera-disabled overlay starts out matching the current state of the video
            // toggle.
            _sm.CustomerCameraDisabled.SetActive(toggle_VideoOff.isOn);
            
            // The menu starts closed: both the toggle and its panel are turned off.
            toggle_Menu.isOn = false;
            _sm.CustomerViewsCall_RectTransform_Menu.gameObject.SetActive(false);
        }


        public override void UpdateLogic()
        {
            base.UpdateLogic();

         
        }

        public override void Exit()
        {
            base.Exit();

            // These fields are only set once permissions succeed, so they are checked before their
            // listeners are removed; the go-home button is read from the state machine directly
            // and is not checked.
            if (button_StartShareScreen)
            {
                button_StartShareScreen.onClick.RemoveListener(OnButtonShareClicked);
            }
            if (button_StopShareScreen)
            {
                button_StopShareScreen.onClick.RemoveListener(OnButtonStopSharingClicked);
            }
            
            _sm.CustomerViewsCall_Button_GoHome.onClick.RemoveListener(GoToHomePage);
            
            _sm.CustomerViewsCall_ClickableRectTransform.OnPointerClickNormalized.RemoveListener(OnPointerClickNormalized);
            // Refreshes the sharing controls from the current isScreensharing after the listeners
            // are gone.
            Display();
        }


        public override bool Validate()
        {
            if (!base.Validate()) return false;

            return true;
        }

        public override void Display()
        {
            base.Display();

            // For example, isScreensharing true enables the sharing canvas, hides the start button
            // and video toggle, and shows the stop button; false does the reverse.
            if (canvas_SharingScreen)
            {
                canvas_SharingScreen.enabled = isScreensharing;
            }
            if (button_StartShareScreen)
            {
                button_StartShareScreen.gameObject.SetActive(!isScreensharing);
            }
            if (button_StopShareScreen)
            {
                button_StopShareScreen.gameObject.SetActive(isScreensharing);
            }
            if (toggle_VideoOff)
            {
                toggle_VideoOff.gameObject.SetActive(!isScreensharing);
            }
        }

        public override void Clear()
        {
            base.Clear();
        }


        protected override void JoinChannel()
        {
            // The dummy feed is added to the local surfaces before the base join, so it is already
            // in the list when the channel is joined.
            _sm.AgoraManager.LocalVideoSurfaces.Add(videoSurface_DummyLocalFeed);
            base.JoinChannel();
        }


        protected override void LeaveChannel()
        {
            base.LeaveChannel();
        }

        protected override void OnButtonMessageClicked()
        {
            base.OnButtonMessageClicked();

            // With a project id, messaging opens the project group chat for that project;
            // otherwise it opens the customer chat.
            if (projectId != null)
            {
                _sm.ChangeState(_sm.projectGroupChatState, projectId, false);
            }
            else
            {
                _sm.ChangeState(_sm.customerChatState, false);
            }
        }

        private void OnButtonShareClicked()
        {
            toggle_Menu.isOn = false;
            
            StartSharing();
        }


        protected override void OnButtonStopSharingClicked()
        {
            toggle_Menu.isOn = false;
            base.OnButtonStopSharingClicked();

            // Asks for confirmation first: StopSharing is passed as the first callback, and
            // nothing runs for the second.
            _sm.Popup_ConfirmationPopup_Title.Display(true,
                                                      false,
                                                      "Stop now",
                                                      "Continue",
                                                      "Stop sharing screen now?",
                                                      StopSharing,
                                                      null,
                                                      true);
        }


        protected override void OnUserJoined(RtcConnection connection, uint uid, int elapsed)
        {
            base.OnUserJoined(connection, uid, elapsed);
            
            // A peer that joins while sharing is running is told at once that screen sharing has
            // started.
            if(isScreensharing)
            {
                _sm.AgoraManager.SendMessage(new []{(byte)AgoraMessage.ScreenShareStart});
            }
        }
        
        
        protected override void OnLocalVideoStateChanged(VIDEO_SOURCE_TYPE source, LOCAL_VIDEO_STREAM_STATE state, LOCAL_VIDEO_STREAM_ERROR errorCode)
        {
            base.OnLocalVideoStateChanged(source, state, errorCode);

            if (_sm.AgoraManager.CallLogs)
            {
                Debug.Log($"[Customer Call] Received local state {state}, source {source}");
            }
        }


        protected override void OnReceivedAgoraMessage(RtcConnection connection, uint remoteUid, int streamId, byte[] data, uint length, ulong sentTs)
        {
            base.OnReceivedAgoraMessage(connection, remoteUid, streamId, data, length, sentTs);
            
            if (_sm.AgoraManager.CallLogs)
            {
                // Only the first byte is logged, cast to the message type.
                Debug.Log($"[Customer Call] Received Agora message {(AgoraMessage) data[0]}");
            }
            
            // The first byte selects the action. EndCall stops sharing before returning to a fresh
            // call state, and other values are ignored here.
            if (data[0] == (byte) AgoraMessage.EndCall)
            {
                StopSharing();
                ReturnToCallState();
            }
            else if (data[0] == (byte) AgoraMessage.ScreenShareRequest)
            {
                OnScreenshareRequest();
            }
            else if (data[0] == (byte) AgoraMessage.Annotation)
            {
                // Annotation layout: byte 0 is the type, bytes 1–4 hold x and bytes 5–8 hold y as
                // floats in machine byte order. BitConverter throws if data has fewer than 9
                // bytes.
                float x         = BitConverter.ToSingle(data, 1);
                float y         = BitConverter.ToSingle(data, 5);
                var   position  = new Vector2(x, y);

                ShowAnnotation(position);
            }
        }

        
        protected virtual void OnScreenshareRequest()
        {
            // The name shown is the other party's: when this user is the caller, the callee's name
            // is used, and the caller's otherwise.
            string firstName = IsCaller ? callee.FirstName : caller.FirstName;
            string lastName  = IsCaller ? callee.LastName  : caller.LastName;
            // "Share" takes the same path as the share button, so accepting closes the menu and
            // calls StartSharing.
            _sm.Popup_ConfirmationPopup_Title.Display(true,
                                                    false,
                                                    "Don't share",
                                                    "Share",
                                                    $"{firstName} {lastName}<br><b>requested screenshare</b>",
                                                    OnDontShareClicked,
                                                    OnButtonShareClicked,
                                                    false);
        }

        private void OnDontShareClicked()
        {
            // Only a refusal is answered from here; accepting notifies the peer through the
            // ScreenShareStart message in StartSharing.
            _sm.AgoraManager.SendMessage(new []{(byte)AgoraMessage.ScreenShareRequestDenied});
        }


        protected override void StopCall()
        {
            // Sharing is stopped before leaving the channel, and both happen before the base
            // teardown.
            StopSharing();
            LeaveChannel();
            base.StopCall();
        }


        protected override void StartSharing()
        {
            // Runs unless sharing and broadcasting are both active. Example: isScreensharing true
            // and _isBroadcasting false relaunches the extension, skips the restart and checks
            // again; both true only refreshes the display and goes home.
            if(!isScreensharing || !_isBroadcasting)
            {
                // The broadcast extension is launched only in an installed build, not in the
                // editor.
                if (Application.installMode != ApplicationInstallMode.Editor)
                {
                    IOSBroadcastBridge.StartScreenShare(AppManager.ScreenShareExtensionBundleId);
                }

                // If screen sharing is not running, then start it
                if (!isScreensharing)
                {
                    // The flag is set before sharing starts, so Display and any repeat call see
                    // sharing as running.
                    isScreensharing = true;
                    _sm.AgoraManager.StartScreenSharing();
                    _sm.AgoraManager.SendMessage(new []{(byte)AgoraMessage.ScreenShareStart});
                }
                
                CheckForBroadcasting();
            }
            else
            {
                Display();
                GoToHomePage();
            }
            
        }


        protected override void BroadcastingStarted()
        {
            base.BroadcastingStarted();
            // Set after the base handler, then the UI is refreshed before leaving for the home
            // page.
            _isBroadcasting = true;
            Display();
            
            GoToHomePage();
        }


        protected override void StopSharing()
        {
            base.StopSharing();
            // Refreshes the sharing controls after the base has stopped sharing.
            Display();
        }


        protected override void ReturnToCallState()
        {
            base.ReturnToCallState();
            // Re-enters the customer call state with the same call id and project id.
            _sm.ChangeState(_sm.customerCallState, call.Id, false, projectId);
        }

        private void GoToHomePage()
        {
            // Closes the menu before switching to the customer home state.
            toggle_Menu.isOn = false;
            _sm.ChangeState(_sm.customerHomeState);
        }

        private void OnPointerClickNormalized(Vector2 positionNormalized)
        {
            // A tap only changes anything when the menu is open; the normalized position is not
            // used.
            if (toggle_Menu.isOn)
            {
                toggle_Menu.isOn = false;
            }
        }
        
        #endregion Private Methods
    }
    #endregion Class CustomerCallState
}
