/*
 * Runs one video call as a state of the app's state machine. Enter reads the call id, a join flag
 * and a project id from the state parameters, then asks for camera and microphone permission. On
 * success it wires the UI listeners. When joining, it fetches the call record with retries, then
 * the caller and then the callee, and only after that joins the Agora channel. Agora callbacks and
 * one-byte stream messages switch overlays on the local and remote video surfaces. Screen sharing
 * and returning to the call are empty virtual hooks here. The static flags isOnCall and
 * isScreensharing are shared by all instances and decide whether the minimized remote feed is
 * shown.
 */
using System;
using App.FirestoreCollection;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using Agora.Rtc;
using Newtonsoft.Json;
using App.Extensions;
using System.Linq;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;
using Image = UnityEngine.UI.Image;
using Screen = UnityEngine.Screen;

namespace App
{
	public class CallState : State
	{
		/// <summary>
		/// Each value travels as the first byte of a stream message, and receivers read only
		/// data[0]. The member order therefore fixes the wire value, from ScreenshareStarted = 0 to
		/// StartBroadcasting = 8, and reordering changes what the peer receives.
		/// </summary>
		public enum AgoraMessage : byte
		{
			ScreenshareStarted,
			ScreenshareStopped,
			ScreenshareRequest,
			ScreenshareDenied,
			Annotation,
			CameraPaused,
			CameraResumed,
			PauseStatusRequest,
			StartBroadcasting
		}
		
		protected AppStateMachine _sm;
		
		protected string callId;
		protected bool joinCall;
		
		protected string projectId;

		public bool isMessaging;
		public bool isViewingCustomerProfile;
		/// <summary>
		/// Static, so the value is shared across every CallState instance; Display reads it
		/// together with isOnCall to choose whether the minimized remote feed canvas is enabled.
		/// </summary>
		public static bool isScreensharing;
		public bool isCallState;
		public static bool isOnCall;

		protected bool _isBroadcasting;

		private bool _recoveringCamera;

		private SharedFile lastSharedFile;
		
		protected Call call;
		protected User callee, caller;
		protected bool IsCaller;
		
		protected Canvas canvas;
		protected List<VideoSurfaceHelper> videoSurfaces;

		protected Canvas canvas_MinimizedRemoteFeed;
		protected Button button_MinimizedRemoteFeed;
		protected Button button_StopCall, button_TakeScreenshot, button_Message;
		protected Button button_StartShareScreen, button_StopShareScreen, button_SwitchCamera;
		
		protected Toggle toggle_AudioOff, toggle_VideoOff;

		protected Toggle toggle_Menu;
		protected RectTransform rectTransform_menuPanel;
		
		protected Canvas canvas_SharingScreen;

		/// <summary>
		/// Handle of the running broadcast-wait coroutine, or null when none runs.
		/// StopBroadcastCheckCor relies on the null to skip stopping it twice.
		/// </summary>
		private Coroutine broadcastCheckCor;

		public float DELAY_FEED_FROZEN = 1f;

		private Texture2D _screenshotTexture;

		/// <summary>
		/// Copy of the state-machine history taken just before the call is fetched; StopCall
		/// restores it so that Back leaves to the state that opened the call.
		/// </summary>
		private Stack<State> _historyAtStartOfCall;

		/// <summary>
		/// Seconds that CheckForBroadcastingCor waits for _isBroadcasting before offering Stop
		/// sharing or Retry.
		/// </summary>
		private float _broadcastWaitTime = 4f;
		
		public CallState(string name, AppStateMachine stateMachine) : base(name, stateMachine)
		{
			_sm = stateMachine;
		}
		
		#region State Methods
		
		public override void Enter()
		{
			base.Enter();

			// Validate guarantees parameters[0] exists. If parameters[1] is present it must be a
			// bool, and parameters[2] a string, or the casts throw.
			callId = parameters[0].ToString();
			joinCall = parameters.Length>1 ? (bool) parameters[1] : false;
			projectId = parameters.Length>2 ? (string) parameters[2] : null;
			
			// The rest of the setup continues only from OnPermissionsSuccess or
			// OnPermissionsFailed.
			_sm.PermissionManager.CheckCallPermissions(OnPermissionsSuccess, OnPermissionsFailed);
		}
		
		public override void UpdateLogic()
		{
			base.UpdateLogic();
		}

		/// <summary>
		/// Removes the listeners added in OnPermissionsSuccess and hides the canvas. It does not
		/// call LeaveChannel, so the Agora call can keep running while another state is shown.
		/// </summary>
		public override void Exit()
		{
			base.Exit();

			if (canvas != null)
				canvas.enabled = false;
			
			if (button_StopCall != null)
				button_StopCall.onClick.RemoveListener(OnButtonStopCallClicked);
						
			if (button_Message != null)
				button_Message.onClick.RemoveListener(OnButtonMessageClicked);

			if (toggle_AudioOff != null)
				toggle_AudioOff.onValueChanged.RemoveListener(OnToggleAudioControlChanged);
			
			if (toggle_VideoOff != null)
				toggle_VideoOff.onValueChanged.RemoveListener(OnToggleVideoControlChanged);
			
			if (button_TakeScreenshot != null)
				button_TakeScreenshot.onClick.RemoveListener(TakeScreenshotPressed);
			
			if(toggle_Menu != null)	
				toggle_Menu.onValueChanged.RemoveListener(OnMenuToggleClicked);
			
			if (button_SwitchCamera != null)
				button_SwitchCamera.onClick.RemoveListener(OnCameraSwitchClicked);


			isCallState = false;
		}
		
		public override bool Validate() //Custom method to check if there are any validation errors
		{
			if (parameters.Length == 0)
				return false;
			return true;
		}

		/// <summary>
		/// Inside the call state the minimized feed is hidden. Otherwise it shows when any of
		/// messaging, screensharing, profile viewing or isOnCall is set.
		/// </summary>
		public override void Display()
		{
			base.Display();
			
			if (isCallState)
			{
				if (canvas_MinimizedRemoteFeed != null)
					canvas_MinimizedRemoteFeed.enabled = false;
			}
			else
			{
				if(canvas_MinimizedRemoteFeed != null)
					canvas_MinimizedRemoteFeed.enabled = (isMessaging || isScreensharing || isViewingCustomerProfile || isOnCall);
			}
			
			if (toggle_VideoOff != null)
			{
				// Re-covers the local surfaces on every redisplay while the video-off toggle is
				// on.
				if(toggle_VideoOff.isOn)
					SetVideoSurfacesDisabled(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, true);
			}
		}
		
		public override void Clear()
		{
			base.Clear();
		}
		
		#endregion
		
		/// <summary>
		/// Listeners are added here and removed in Exit, so each Enter/Exit pair leaves a single
		/// subscription per control.
		/// </summary>
		protected virtual void OnPermissionsSuccess()
		{
			AppManager.SetLoadingScreen(true);

			
			if (button_TakeScreenshot != null)
				button_TakeScreenshot.onClick.AddListener(TakeScreenshotPressed);
			
			if (button_StopCall != null)
				button_StopCall.onClick.AddListener(OnButtonStopCallClicked);
			
			if (button_Message != null)
				button_Message.onClick.AddListener(OnButtonMessageClicked);
			
			if (toggle_AudioOff != null)
				toggle_AudioOff.onValueChanged.AddListener(OnToggleAudioControlChanged);
			
			if (toggle_VideoOff != null)
				toggle_VideoOff.onValueChanged.AddListener(OnToggleVideoControlChanged);
			
			if(toggle_Menu != null)	
				toggle_Menu.onValueChanged.AddListener(OnMenuToggleClicked);

			if (button_SwitchCamera != null)
				button_SwitchCamera.onClick.AddListener(OnCameraSwitchClicked);

			isCallState = true;

			// Without the join flag, no fetch or channel join happens; the canvas is just shown.
			if (!joinCall)
			{
				canvas.enabled = true;
				AppManager.SetLoadingScreen(false);
				Display();
				return;
			}

			// A Stack built from a sequence pushes items in order, so the last item ends on top;
			// reversing the history first puts its first item back on top.
			_historyAtStartOfCall = new Stack<State>(_sm.GetHistory().Reverse());

			// Cleared so that another run of this method without a fresh Enter does not fetch and
			// join a second time.
			joinCall = false;
			
			// Three steps run in sequence: the call (up to 3 tries, 1 s apart), then the caller,
			// then the callee, and finally JoinChannel. A failure at any step goes Back.
			_sm.StartCoroutine(FetchCallWithRetry(callId, 3, 1f, delegate(Call fetchedCall)
			{
				call = fetchedCall;
				_sm.StartCoroutine(FetchUser(fetchedCall.CallerId, delegate(User user)
				{
					caller = user;

					// IsCaller picks which user is the other party: the callee when this user
					// placed the call, otherwise the caller. Overlay names and the share recipient
					// use it.
					IsCaller = caller.Id == _sm.AuthManager.User.Id;

					_sm.StartCoroutine(FetchUser(fetchedCall.CalleeId,
						delegate(User calleeUser)
						{
							callee = calleeUser;
							canvas.enabled = true;
							JoinChannel();
							Display();
							AppManager.SetLoadingScreen(false);
						},
						delegate(string error)
						{
							_sm.Back();
						}));
				}, delegate(string error)
				{
					_sm.Back();
				}));
			}, delegate(string error)
			{
				_sm.Back();
			}));
		}
		
		protected virtual void OnPermissionsFailed()
		{
			_sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false,
				"Cancel",
				"Settings",
				"To join the video call, AxioAR needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.",
				_sm.Back,
				OpenSettingsClicked,
				consumable: false);
		}
		
		private void OpenSettingsClicked()
		{
			_sm.Back();
		}
		
		/// <summary>
		/// Counts as success only when a record with a non-empty Id arrives. With 3 attempts and a
		/// 1 s delay, the waits fall between attempts 1–2 and 2–3, with none after the last. On
		/// failure it reports the last error any attempt gave, or a generated message if none
		/// reported one.
		/// </summary>
		private IEnumerator FetchCallWithRetry(string callId, int maxAttempts, float retryDelaySeconds, Action<Call> onSuccess, Action<string> onFailure)
		{
			string lastError = null;

			for (int attempt = 1; attempt <= maxAttempts; attempt++)
			{
				bool finished = false;
				Call fetchedCall = null;

				// A fresh Call object per attempt, so a partly filled result from a failed try is
				// not reused.
				Call call = new Call(callId);

				yield return _sm.StartCoroutine(call.GetWithTask<Call>(fetchedCallResult =>
					{
						fetchedCall = fetchedCallResult;
						finished = true;
					},
					error =>
					{
						lastError = error;
						finished = true;
					},
					false, true, true, 3));

				// Also covers a callback that arrives after the inner coroutine has already
				// finished.
				yield return new WaitUntil(() => finished);

				if (fetchedCall != null && !string.IsNullOrEmpty(fetchedCall.Id))
				{
					onSuccess?.Invoke(fetchedCall);
					yield break;
				}

				if (attempt < maxAttempts)
					yield return new WaitForSeconds(retryDelaySeconds);
			}

			onFailure?.Invoke(lastError ?? $"Failed to fetch Call {callId} after {maxAttempts} tries.");
		}

		/// <summary>
		/// Single attempt with the same success rule as FetchCallWithRetry: a non-null user whose
		/// Id is not empty.
		/// </summary>
		private IEnumerator FetchUser(string userId, Action<User> onSuccess, Action<string> onFailure)
		{
			User user = new User(userId);

			bool done = false;
			User result = null;
			string errorMsg = null;

			yield return _sm.StartCoroutine(user.GetWithTask<User>(
				gotUser =>
				{
					result = gotUser;
					done = true;
				},
				error =>
				{
					errorMsg = error;
					done = true;
				},
				false, false, true, 3));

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

		/// <summary>
		/// Covers both surface types before Agora reports any video, and subscribes every handler
		/// before JoinChannel so early events are caught. Each += here is paired with a -= in
		/// LeaveChannel, so running this twice without leaving would deliver every event twice.
		/// </summary>
		protected virtual void JoinChannel()
		{
			isOnCall = true;
			isScreensharing = false;
			isMessaging = false;
			isViewingCustomerProfile = false;
			
			SetVideoSurfacesDisabled(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, true);
			SetVideoSurfacesDisabled(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, true);
			// Clears any paused-reason message still on the remote surfaces.
			SetVideoSurfacesDisabledWithReason(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, "", false);
			InitVideoSurfaces(videoSurfaces);

			button_MinimizedRemoteFeed.onClick.AddListener(OnButtonMinimizedOverlayClicked);
			
			_sm.AgoraManager.OnError += OnAgoraError;
			_sm.AgoraManager.OnJoinChannelSuccess += OnJoinChannelSuccess;
			_sm.AgoraManager.OnRemoteVideoStateChanged += OnRemoteVideoStateChanged;
			_sm.AgoraManager.OnLocalVideoStateChanged += OnLocalVideoStateChanged;
			_sm.AgoraManager.OnUserOffline += OnUserOffline;
			_sm.AgoraManager.OnUserJoined += OnUserJoined;
			_sm.AgoraManager.OnStreamMessage += OnReceivedAgoraMessage;
			_sm.AgoraManager.OnStreamMessageError += OnAgoraMessageError;

			_sm.AgoraManager.JoinChannel(call.AgoraToken, call.Id);

			//Default UI values
			toggle_AudioOff.isOn = false;
			toggle_VideoOff.isOn = false;
			_sm.AgoraManager.EnsureFrontCamera();

			// Keeps the screen awake for the whole call; LeaveChannel restores the system setting.
			Screen.sleepTimeout = SleepTimeout.NeverSleep;

			Display();
		}
		
		/// <summary>
		/// Mirrors JoinChannel: it resets the flags, leaves, unloads the surfaces, unsubscribes the
		/// same handlers and cancels any pending broadcast check.
		/// </summary>
		protected virtual void LeaveChannel()
		{
			isOnCall = false;
			isScreensharing = false;
			isMessaging = false;
			isViewingCustomerProfile = false;
			
			_sm.AgoraManager.LeaveChannel();
			ClearVideoSurfaces(videoSurfaces);

			button_MinimizedRemoteFeed.onClick.RemoveListener(OnButtonMinimizedOverlayClicked);

			_sm.AgoraManager.OnError -= OnAgoraError;
			_sm.AgoraManager.OnJoinChannelSuccess -= OnJoinChannelSuccess;
			_sm.AgoraManager.OnRemoteVideoStateChanged -= OnRemoteVideoStateChanged;
			_sm.AgoraManager.OnLocalVideoStateChanged -= OnLocalVideoStateChanged;
			_sm.AgoraManager.OnUserOffline -= OnUserOffline;
			_sm.AgoraManager.OnUserJoined -= OnUserJoined;
			_sm.AgoraManager.OnStreamMessage -= OnReceivedAgoraMessage;
			_sm.AgoraManager.OnStreamMessageError -= OnAgoraMessageError;

			StopBroadcastCheckCor();
			
			Screen.sleepTimeout = SleepTimeout.SystemSetting;
		}
		
		#region UI Button Events
		
		/// <summary>
		/// Only the confirming button ends the call, through StopCall.
		/// </summary>
		protected virtual void OnButtonStopCallClicked()
		{
			_sm.Popup_ConfirmationPopup_Title.Display(true, false,
				"End call",
				"Don't do it",
				"Are you sure you want to end this call?",
				onButton1: StopCall,
				onButton2: null,
				consumable: true);
		}
		
		protected virtual void OnButtonMessageClicked()
		{
			isMessaging = true;
			Display();
		}

		private void OnToggleAudioControlChanged(bool changed)
		{
			_sm.AgoraManager.MuteMicrophone(changed);
		}
		
		/// <summary>
		/// The toggle means "video off", so its value is inverted: on disables video. The audio
		/// toggle passes its value unchanged, so on means muted.
		/// </summary>
		private void OnToggleVideoControlChanged(bool changed)
		{
			_sm.AgoraManager.ToggleVideo(!changed);
		}
		
		private void OnCameraSwitchClicked()
		{
			_sm.AgoraManager.SwitchCamera();
		}
		
		protected virtual void OnButtonStopSharingClicked()
		{
			
		}

		/// <summary>
		/// Leaves messaging first, so Display no longer counts it when deciding whether the
		/// minimized feed stays up.
		/// </summary>
		protected virtual void OnButtonMinimizedOverlayClicked()
		{
			isMessaging = false;
			Display();
			ReturnToCallState();
		}
		
		#endregion
		
		#region Agora Events
		
		protected virtual void OnUserJoined(RtcConnection connection, uint uid, int elapsed)
		{
			
		}
		
		protected virtual void OnUserOffline(RtcConnection connection, uint uid, USER_OFFLINE_REASON_TYPE reason)
		{
		
		}

		/// <summary>
		/// Only the first byte is read. A pause-status request is answered with CameraPaused or
		/// CameraResumed depending on IsPaused. A received CameraPaused shows the other party's
		/// name on the remote surfaces, and CameraResumed clears it.
		/// </summary>
		protected virtual void OnReceivedAgoraMessage(RtcConnection connection, uint remoteUid, int streamId, byte[] data, uint length, ulong sentTs)
		{
			if (data[0] == (byte) AgoraMessage.PauseStatusRequest)
			{
				byte[] message = _sm.AgoraManager.IsPaused ? new[] {(byte)AgoraMessage.CameraPaused} : new[] {(byte)AgoraMessage.CameraResumed}; 
				_sm.AgoraManager.SendMessage(message);
			}
			else if (data[0] == (byte) AgoraMessage.CameraResumed)
			{
				SetVideoSurfacesDisabledWithReason(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, "", false);
			}
			else if (data[0] == (byte) AgoraMessage.CameraPaused)
			{
				SetVideoSurfacesDisabledWithReason(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote,
					$"Hold tight! {(IsCaller ? callee.FullName : caller.FullName)} will be back soon...", true);
			}

		}

		protected virtual void OnAgoraMessageError(RtcConnection connection, uint remoteUid, int streamId, int code, int missed, int cached)
		{
			
		}

		private void OnAgoraError(int code, string message)
		{
			Debug.Log(code);
		}
		
		/// <summary>
		/// STOPPED covers the local surfaces, and ENCODING uncovers them. For the primary screen
		/// source while sharing, STOPPED or FAILED returns to the call and stops sharing, and
		/// ENCODING signals that broadcasting started. All other states are ignored.
		/// </summary>
		protected virtual void OnLocalVideoStateChanged(VIDEO_SOURCE_TYPE source, LOCAL_VIDEO_STREAM_STATE state, LOCAL_VIDEO_STREAM_ERROR errorCode)
		{
			switch (state)
			{
				case LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_STOPPED:
					SetVideoSurfacesDisabled(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, true);
					
					if (source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY && isScreensharing)
					{
						ReturnToCallState();
						StopSharing();
					}
					break;
				case LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_ENCODING:
					SetVideoSurfacesDisabled(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Local, false);
					
					if (source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY && isScreensharing)
					{
						BroadcastingStarted();
					}
					break;
				
				case LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_FAILED:
					if (source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY && isScreensharing)
					{
						ReturnToCallState();
						StopSharing();
					}

					break;
			}
		}
		
		/// <summary>
		/// STOPPED covers the remote surfaces, and DECODING uncovers them and clears the reason
		/// text. FROZEN shows the hold-tight message only when the remote side went to the
		/// background; other freeze reasons change nothing.
		/// </summary>
		protected virtual void OnRemoteVideoStateChanged(RtcConnection connection, uint remoteUid, REMOTE_VIDEO_STATE state, REMOTE_VIDEO_STATE_REASON reason, int elapsed)
		{
			Debug.Log($"Connection with UUid {remoteUid} changed state to {state} because of {reason}");
			switch (state)
			{
				case REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_STOPPED:
					SetVideoSurfacesDisabled(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, true);
					break;
				case REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_DECODING:
					SetVideoSurfacesDisabled(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, false);
					SetVideoSurfacesDisabledWithReason(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, "", false);
					break;
				case REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_FROZEN:
					if (reason == REMOTE_VIDEO_STATE_REASON.REMOTE_VIDEO_STATE_REASON_SDK_IN_BACKGROUND)
					{
						SetVideoSurfacesDisabledWithReason(videoSurfaces, VideoSurfaceHelper.VideoSurfaceTypes.Remote, $"Hold tight! {(IsCaller ? callee.FullName : caller.FullName)} will be back soon...", true);
					}
					break;
				case REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_STARTING: break;
			}
		}

		private void OnJoinChannelSuccess(RtcConnection rtcConnection, int elapsed)
		{
			Debug.Log($"Joined channel {rtcConnection.channelId} successfully");
		}
		
		#endregion
		
		private void InitVideoSurfaces(List<VideoSurfaceHelper> videoSurfacesHelper)
		{
			foreach (VideoSurfaceHelper helper in videoSurfacesHelper)
			{
				helper.Load();
			}
		}

		private void ClearVideoSurfaces(List<VideoSurfaceHelper> videoSurfacesHelper)
		{
			foreach (VideoSurfaceHelper helper in videoSurfacesHelper)
			{
				helper.Unload();
			}
		}

		/// <summary>
		/// Only helpers whose type matches are changed; the others keep their overlay state.
		/// </summary>
		protected void SetVideoSurfacesDisabled(List<VideoSurfaceHelper> videoSurfacesHelper, VideoSurfaceHelper.VideoSurfaceTypes type, bool state)
		{
			foreach (var helper in videoSurfacesHelper)
			{
				if (helper.VideoSurfaceType == type)
					helper.SetDisabledOverlayState(state);
			}
		}

		protected void SetVideoSurfacesDisabledWithReason(List<VideoSurfaceHelper> videoSurfacesHelper, VideoSurfaceHelper.VideoSurfaceTypes type, String reason, bool state)
		{
			foreach (var helper in videoSurfacesHelper)
			{
				if (helper.VideoSurfaceType == type)
					helper.SetDisabledWithReasonOverlayState(state, reason);
			}
		}
		
		/// <summary>
		/// Applies to remote surfaces only, since the local feed is not the one awaiting a
		/// broadcast.
		/// </summary>
		protected void SetVideoSurfacesWaitingForBroadcastState(List<VideoSurfaceHelper> videoSurfacesHelper, bool state)
		{
			foreach (var helper in videoSurfacesHelper)
			{
				if (helper.VideoSurfaceType == VideoSurfaceHelper.VideoSurfaceTypes.Remote)
					helper.SetWaitingForBroadcastOverlayState(state);
			}
		}
		
		/// <summary>
		/// The history must be restored before Back, so Back returns to where the call started and
		/// not to an intermediate state.
		/// </summary>
		protected virtual void StopCall()
		{
			_sm.SetHistory(_historyAtStartOfCall);
			_sm.Back();
		}

		protected virtual void StartSharing()
		{
			
		}

		protected virtual void ReturnToCallState()
		{
			
		}
		/// <summary>
		/// The order matters: first cancel the wait coroutine, then hide both popups and clear the
		/// flags, then tell the peer, and finally stop capture. The stop call passes true only
		/// while the video-off toggle is off.
		/// </summary>
		protected virtual void StopSharing()
		{
			StopBroadcastCheckCor();
			_sm.Broadcasting_Popup.ForceHide();
			_sm.Popup_ConfirmationPopup_Title.Close();
			isScreensharing = false;
			_isBroadcasting = false;
			_sm.AgoraManager.SendMessage(new byte[] { (byte) AgoraMessage.ScreenshareStopped } );
			_sm.AgoraManager.StopScreenSharing(!toggle_VideoOff.isOn);
		}
		
		/// <summary>
		/// Hides the waiting and retry popups and tells the peer, as StartBroadcasting, that the
		/// shared screen is now live.
		/// </summary>
		protected virtual void BroadcastingStarted()
		{
			_sm.Broadcasting_Popup.ForceHide();
			_sm.Popup_ConfirmationPopup_Title.Close();
			_sm.AgoraManager.SendMessage(new byte[] { (byte) AgoraMessage.StartBroadcasting });
		}
		
		
		/// <summary>
		/// Maps a 0–1 position to UI units by multiplying by the screen size and dividing by the UI
		/// scale. In the editor a fixed 1080×1920 screen is used: with a UI scale of 2, the point
		/// (0.5, 0.25) lands at (270, 240). Each marker is destroyed after one second.
		/// </summary>
		protected void ShowAnnotation(Vector2 normalizedPosition)
		{
			float scaleFactor = 1 / _sm.ScreenManager.GetUIScale();
			Vector2 annotationPosition;
			if (Application.installMode == ApplicationInstallMode.Editor)
			{
				annotationPosition = new Vector2(1080 * scaleFactor * normalizedPosition.x , 1920 * scaleFactor * normalizedPosition.y);
			}
			else
			{
				annotationPosition = new Vector2(Screen.width * scaleFactor * normalizedPosition.x, Screen.height * scaleFactor * normalizedPosition.y);
			}
			
			GameObject annotation = UnityEngine.Object.Instantiate(_sm.CustomerViewsCall_GameObject_AnnotationPrefab, _sm.CustomerViewsCall_GameObject_AnnotationParent.transform);
			annotation.GetComponent<RectTransform>().anchoredPosition = annotationPosition;
			UnityEngine.Object.Destroy(annotation, 1f);
		}

		/// <summary>
		/// Stops any earlier check before starting a new one, so only one wait coroutine runs at a
		/// time.
		/// </summary>
		protected void CheckForBroadcasting()
		{
			_sm.Broadcasting_Popup.Open();
			if(toggle_VideoOff != null)
				toggle_VideoOff.gameObject.SetActive(false);
			StopBroadcastCheckCor();
			broadcastCheckCor = _sm.StartCoroutine(CheckForBroadcastingCor());
		}

		/// <summary>
		/// Adds the frame time on each frame until 4 s have passed; at 60 fps that is about 240
		/// frames. If _isBroadcasting turns true first, it ends quietly. Otherwise it offers Stop
		/// sharing (StopSharing) or Retry (StartSharing).
		/// </summary>
		private IEnumerator CheckForBroadcastingCor()
		{
			
			float timeWaited = 0;
			while (timeWaited < _broadcastWaitTime)
			{
				timeWaited += Time.deltaTime;
				
				if (_isBroadcasting)
				{
					StopBroadcastCheckCor();
					yield break;
				}

				yield return null;
			}
			
			
			_sm.Popup_ConfirmationPopup_Title.Display(true, false,
				"Stop sharing",
				"Retry",
				"It seems that broadcasting wasn't started using the iOS Control Center",
				onButton1: StopSharing,
				onButton2: StartSharing,
				consumable: false);
			
			StopBroadcastCheckCor();
		}

		private void StopBroadcastCheckCor()
		{
			if (broadcastCheckCor == null)
				return;
			
			_sm.StopCoroutine(broadcastCheckCor);
			broadcastCheckCor = null;
		}

		/// <summary>
		/// Turning the menu off fires OnMenuToggleClicked, which hides the panel. The capture then
		/// waits for the end of the frame, so the panel is absent from the screenshot.
		/// </summary>
		private void TakeScreenshotPressed()
		{
			toggle_Menu.isOn = false;
			_sm.StartCoroutine(RecordFrame(RecordFrameCallback));
		}

		private void OnMenuToggleClicked(bool isOn)
		{
			rectTransform_menuPanel.gameObject.SetActive(isOn);
		}
		
		private IEnumerator RecordFrame(Action<Texture2D> callback)
		{
			yield return new WaitForEndOfFrame();

			callback.Invoke(ScreenshotUtility.TakeScreenshot());
		}

		/// <summary>
		/// The texture is kept in a field because the popup's Share and Save callbacks get only a
		/// file name.
		/// </summary>
		private void RecordFrameCallback(Texture2D texture)
		{
			_screenshotTexture = texture;
			_sm.Popup_Screenshot.Display(texture, OnShare, OnSave);
		}

		/// <summary>
		/// Writes the JPG to the temporary cache, then exports it through the desktop or native
		/// picker. The loading screen is turned off once the export finishes, whether or not it
		/// succeeded.
		/// </summary>
		protected virtual void OnSave(string fileName)
		{
			byte[] fileBytes = _screenshotTexture.EncodeToJPG();
			
			string path = Path.Combine(Application.temporaryCachePath, fileName + ".jpg");
			File.WriteAllBytes(path, fileBytes);
			
			if(AppManager.instance.isDesktop)
				DesktopFilePicker.ExportFile(path, delegate(bool success)
				{
					AppManager.SetLoadingScreen(false);
				});
			else
				NativeFilePicker.ExportFile(path, (success => { AppManager.SetLoadingScreen(false); } ));
		}
		
		/// <summary>
		/// The file is addressed to the other party. The upload runs first, and only on its success
		/// is the record written to the database, which leads to the success popup. lastSharedFile
		/// links these steps, so a second share before the first finishes replaces it.
		/// </summary>
		protected virtual void OnShare(string fileName)
		{
			GenericFile genericFile = new GenericFile(_sm.AuthManager.User.CompanyId, fileName+".jpg", _screenshotTexture.EncodeToJPG());

			string recipientId = IsCaller ? callee.Id : caller.Id;
			lastSharedFile = new SharedFile(genericFile, _sm.AuthManager.User.Id, recipientId, _sm.AuthManager.User.CompanyId, null);
				
			_sm.StartCoroutine(_sm.StorageManager.Upload(lastSharedFile.GenericFile.File, genericFile.GetFirebaseStoragePath(),lastSharedFile.GenericFile.FileDisplayName, OnFileUploadedToCloudStorageSuccess));
		}

		private void OnFileUploadedToCloudStorageSuccess()
		{
			AddSharedFileToDb2();
		}
		
		
		private void AddSharedFileToDb2()
		{
			lastSharedFile.AddOrUpdateDb(AddSharedFileToDbSuccessful);
		}

		private void AddSharedFileToDbSuccessful()
		{
			AppManager.SetLoadingScreen(false);
			_sm.Popup_SuccessMessagePopup.Display("Screenshot saved to your shared files", 3f); 
		}
	}
}
