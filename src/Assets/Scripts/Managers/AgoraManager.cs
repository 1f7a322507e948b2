/*
 * Wraps one Agora RTC engine for a video call. JoinChannel creates and initialises the engine on
 * first use, publishes camera and microphone, opens an ordered data stream and binds the local
 * video surfaces. Engine callbacks reach the nested handler, which rebinds the remote surfaces
 * when a user joins or leaves and re-raises each callback as a public event. Screen sharing swaps
 * the published track between camera and screen and points the local surfaces at the matching
 * source. StartScreenSharing and StopScreenSharing use the engine without a null check, so they
 * need an earlier JoinChannel. Most other calls reach the engine through null-conditional calls.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Agora.Rtc;
using UnityEngine;

namespace App
{
    public class AgoraManager : AppComponent
    {
        #region Variables

        /// <summary>
        /// Used twice: to initialise the engine in JoinChannel and as the first field of the
        /// content that GenerateToken signs.
        /// </summary>
        [SerializeField] private string appId;
        /// <summary>
        /// HMAC key for GenerateToken. A null value is signed with as an empty key.
        /// </summary>
        [SerializeField] private string appCertificate;

        /// <summary>
        /// Only gates the log line written by SendMessage.
        /// </summary>
        public bool CallLogs;

        /// <summary>
        /// Local surfaces are always bound with uid 0 and an empty channel id. The remote surfaces
        /// all share one uid, whichever user joined last.
        /// </summary>
        [HideInInspector] public List<CustomVideoSurface> LocalVideoSurfaces = new List<CustomVideoSurface>();
        [HideInInspector] public List<CustomVideoSurface> RemoteVideoSurfaces = new List<CustomVideoSurface>();

        /// <summary>
        /// Mirrors Unity's pause callback and is not read anywhere in this class.
        /// </summary>
        public bool IsPaused { get; private set; }

        /// <summary>
        /// Encoder size applied on every join, and again when StopScreenSharing is asked to reset
        /// it.
        /// </summary>
        private static readonly VideoDimensions CameraDimensions = new VideoDimensions(960, 540);

        private IRtcEngine _rtcEngine;
        /// <summary>
        /// Filled by CreateDataStream during JoinChannel and passed to every SendStreamMessage
        /// call.
        /// </summary>
        private int _streamId;
        /// <summary>
        /// Read when remote surfaces are bound to a user id. Local (uid 0) bindings ignore it.
        /// </summary>
        private string _channelId;
        /// <summary>
        /// Starts true and flips on every SwitchCamera call, so it stays right only while all
        /// camera switches go through SwitchCamera.
        /// </summary>
        private bool _isFrontCamera = true;

        #endregion

        #region Events

        public event Action<int, string> OnError;
        public event Action<RtcConnection, int> OnJoinChannelSuccess;
        public event Action<RtcConnection, uint, int> OnUserJoined;
        public event Action<RtcConnection, uint, USER_OFFLINE_REASON_TYPE> OnUserOffline;
        public event Action<RtcConnection, uint, int, byte[], uint, ulong> OnStreamMessage;
        public event Action<VIDEO_SOURCE_TYPE, LOCAL_VIDEO_STREAM_STATE, LOCAL_VIDEO_STREAM_ERROR> OnLocalVideoStateChanged;
        public event Action<RtcConnection, uint, REMOTE_VIDEO_STATE, REMOTE_VIDEO_STATE_REASON, int> OnRemoteVideoStateChanged;

        #endregion

        #region Unity Callback

        private void OnApplicationPause(bool pauseStatus)
        {
            IsPaused = pauseStatus;
        }

        private void OnApplicationQuit()
        {
            // Releases the engine on quit. If no channel was ever joined there is nothing to
            // dispose.
            _rtcEngine?.Dispose();
        }

        #endregion

        #region Core

        /// <summary>
        /// Builds a signed string from appId, the channel name and an expiry in Unix seconds, then
        /// HMAC-SHA256-signs it with appCertificate. For example, a start of 1,000 Unix seconds
        /// with the default 86,400 gives an expiry of 87,400 and content "appId:channel:87400".
        /// </summary>
        public string GenerateToken(string channelName, DateTime startDateTimeUtc, uint expireSeconds = 24 * 60 * 60)
        {
            // SpecifyKind relabels the value as UTC without shifting it, so a local time passed in
            // is read as if it were already UTC.
            var expire = new DateTimeOffset(DateTime.SpecifyKind(startDateTimeUtc, DateTimeKind.Utc)).ToUnixTimeSeconds() + expireSeconds;
            var content = Encoding.UTF8.GetBytes(appId + ":" + channelName + ":" + expire);

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(appCertificate ?? string.Empty));
            // Result is a fixed prefix, then base64 of the content, a dot, and base64 of the
            // 32-byte HMAC of that same content.
            return "007" + Convert.ToBase64String(content) + "." + Convert.ToBase64String(hmac.ComputeHash(content));
        }

        public void JoinChannel(string token, string channelId)
        {
            // The engine and its event handler are created once. Later joins reuse them, so
            // handler wiring happens only on the first call.
            if (_rtcEngine == null)
            {
                _rtcEngine = RtcEngine.CreateAgoraRtcEngine();
                _rtcEngine.Initialize(new RtcEngineContext { appId = appId, channelProfile = CHANNEL_PROFILE_TYPE.CHANNEL_PROFILE_COMMUNICATION });
                _rtcEngine.InitEventHandler(new AgoraEventHandler(this));
            }

            // Stored before joining so that OnUserJoined, which may fire after the join, binds
            // remote surfaces to this channel.
            _channelId = channelId;
            _rtcEngine.EnableVideo();
            _rtcEngine.EnableLocalVideo(true);
            _rtcEngine.MuteLocalAudioStream(false);
            _rtcEngine.SetVideoEncoderConfiguration(new VideoEncoderConfiguration { dimensions = CameraDimensions });

            // Camera and microphone are published, screen is off, and remote audio and video are
            // subscribed automatically.
            var options = new ChannelMediaOptions();
            options.publishCameraTrack.SetValue(true);
            options.publishMicrophoneTrack.SetValue(true);
            options.publishScreenTrack.SetValue(false);
            options.autoSubscribeAudio.SetValue(true);
            options.autoSubscribeVideo.SetValue(true);
            _rtcEngine.JoinChannel(token, channelId, 0, options);
            // The data stream is created right after the join request. Its id goes into _streamId
            // by ref for later SendMessage calls.
            _rtcEngine.CreateDataStream(ref _streamId, new DataStreamConfig { ordered = true });

            SetVideoSurfaces(LocalVideoSurfaces, 0, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_CAMERA_PRIMARY, true);
        }

        public void LeaveChannel()
        {
            // A running screen share is stopped before leaving, and the camera settings are left
            // as they are.
            _rtcEngine?.StopScreenCapture();
            _rtcEngine?.LeaveChannel();

            // Both surface lists are disabled. Remote ones are also rebound to uid 0 with an empty
            // channel id.
            SetVideoSurfaces(LocalVideoSurfaces, 0, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_CAMERA_PRIMARY, false);
            SetVideoSurfaces(RemoteVideoSurfaces, 0, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE, false);
        }

        public void MuteMicrophone(bool mute)
        {
            _rtcEngine?.MuteLocalAudioStream(mute);
        }

        public void ToggleVideo(bool enable)
        {
            _rtcEngine?.EnableLocalVideo(enable);
        }

        public void SwitchCamera()
        {
            _rtcEngine?.SwitchCamera();
            _isFrontCamera = !_isFrontCamera;
        }

        public void EnsureFrontCamera()
        {
            // Switches only when the tracked flag says the back camera is active.
            if (!_isFrontCamera)
                SwitchCamera();
        }

        public void StartScreenSharing()
        {
            // Desktop captures display 0 with an empty region. Mobile uses the system screen
            // capture with video on.
            if (AppManager.instance.isDesktop)
                _rtcEngine.StartScreenCaptureByDisplayId(0, new Rectangle(), new ScreenCaptureParameters());
            else
                _rtcEngine.StartScreenCapture(new ScreenCaptureParameters2 { captureVideo = true });

            // Only the camera and screen publish flags are set, so the camera track stops going
            // out while the screen track goes out.
            var options = new ChannelMediaOptions();
            options.publishCameraTrack.SetValue(false);
            options.publishScreenTrack.SetValue(true);
            _rtcEngine.UpdateChannelMediaOptions(options);

            SetVideoSurfaces(LocalVideoSurfaces, 0, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY, true);
        }

        public void StopScreenSharing(bool resetTransmissionDimensions)
        {
            _rtcEngine.StopScreenCapture();

            var options = new ChannelMediaOptions();
            options.publishScreenTrack.SetValue(false);
            options.publishCameraTrack.SetValue(true);
            _rtcEngine.UpdateChannelMediaOptions(options);

            // Screen capture may have changed the encoder size. Passing true restores the 960x540
            // camera size.
            if (resetTransmissionDimensions)
                _rtcEngine.SetVideoEncoderConfiguration(new VideoEncoderConfiguration { dimensions = CameraDimensions });

            SetVideoSurfaces(LocalVideoSurfaces, 0, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_CAMERA_PRIMARY, true);
        }

        public void SendMessage(byte[] data)
        {
            // Without an engine nothing is sent and -113 is used as the result for logging.
            var result = _rtcEngine?.SendStreamMessage(_streamId, data, (uint)data.Length) ?? -113;

            // The log reads data[0], so with CallLogs on the payload needs at least one byte.
            if (CallLogs)
                Debug.Log($"[Agora] Sent message {data[0]} ({result})");
        }

        private void SetVideoSurfaces(List<CustomVideoSurface> videoSurfaces, uint uid, VIDEO_SOURCE_TYPE sourceType, bool enable)
        {
            foreach (var videoSurface in videoSurfaces)
            {
                // uid 0 gets an empty channel id; any other uid gets the stored _channelId.
                videoSurface.SetForUser(uid, uid == 0 ? "" : _channelId, sourceType);
                videoSurface.SetEnable(enable);
            }
        }

        #endregion

        #region Event Handler

        /// <summary>
        /// Forwards engine callbacks to the owning manager's events. The join and leave callbacks
        /// also update the remote surfaces first.
        /// </summary>
        private class AgoraEventHandler : IRtcEngineEventHandler
        {
            private readonly AgoraManager _manager;

            public AgoraEventHandler(AgoraManager manager)
            {
                _manager = manager;
            }

            public override void OnError(int err, string msg)
            {
                _manager.OnError?.Invoke(err, msg);
            }

            public override void OnJoinChannelSuccess(RtcConnection connection, int elapsed)
            {
                _manager.OnJoinChannelSuccess?.Invoke(connection, elapsed);
            }

            public override void OnUserJoined(RtcConnection connection, uint remoteUid, int elapsed)
            {
                // Every remote surface is rebound to this user. A second user joining replaces the
                // first one on all of them.
                _manager.SetVideoSurfaces(_manager.RemoteVideoSurfaces, remoteUid, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE, true);
                _manager.OnUserJoined?.Invoke(connection, remoteUid, elapsed);
            }

            public override void OnUserOffline(RtcConnection connection, uint remoteUid, USER_OFFLINE_REASON_TYPE reason)
            {
                // Rebinds to the leaving user and disables every remote surface, even if another
                // user is still in the channel.
                _manager.SetVideoSurfaces(_manager.RemoteVideoSurfaces, remoteUid, VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE, false);
                _manager.OnUserOffline?.Invoke(connection, remoteUid, reason);
            }

            public override void OnStreamMessage(RtcConnection connection, uint remoteUid, int streamId, byte[] data, uint length, ulong sentTs)
            {
                _manager.OnStreamMessage?.Invoke(connection, remoteUid, streamId, data, length, sentTs);
            }

            public override void OnLocalVideoStateChanged(VIDEO_SOURCE_TYPE source, LOCAL_VIDEO_STREAM_STATE state, LOCAL_VIDEO_STREAM_ERROR errorCode)
            {
                _manager.OnLocalVideoStateChanged?.Invoke(source, state, errorCode);
            }

            public override void OnRemoteVideoStateChanged(RtcConnection connection, uint remoteUid, REMOTE_VIDEO_STATE state, REMOTE_VIDEO_STATE_REASON reason, int elapsed)
            {
                _manager.OnRemoteVideoStateChanged?.Invoke(connection, remoteUid, state, reason, elapsed);
            }
        }

        #endregion
    }
}
