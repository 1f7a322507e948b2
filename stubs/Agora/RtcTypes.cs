// Stand-in for Agora.Rtc (Agora RTC SDK for Unity 4.x): the enums, structs and the event handler base class
// that the project's calls and AgoraManager use, with the SDK's names and values.
using System;

namespace Agora.Rtc
{
    /// <summary>
    /// This enum, like the others here, lists only some of the SDK's members; the SDK's
    /// VIDEO_SOURCE_TYPE also has custom, media player and other sources.
    /// </summary>
    public enum VIDEO_SOURCE_TYPE
    {
        VIDEO_SOURCE_CAMERA_PRIMARY = 0, VIDEO_SOURCE_CAMERA = 0, VIDEO_SOURCE_CAMERA_SECONDARY = 1,
        VIDEO_SOURCE_SCREEN_PRIMARY = 2, VIDEO_SOURCE_SCREEN = 2, VIDEO_SOURCE_SCREEN_SECONDARY = 3, VIDEO_SOURCE_REMOTE = 9
    }

    public enum LOCAL_VIDEO_STREAM_STATE
    {
        LOCAL_VIDEO_STREAM_STATE_STOPPED = 0, LOCAL_VIDEO_STREAM_STATE_CAPTURING = 1,
        LOCAL_VIDEO_STREAM_STATE_ENCODING = 2, LOCAL_VIDEO_STREAM_STATE_FAILED = 3
    }

    public enum LOCAL_VIDEO_STREAM_ERROR
    {
        LOCAL_VIDEO_STREAM_ERROR_OK = 0, LOCAL_VIDEO_STREAM_ERROR_FAILURE = 1, LOCAL_VIDEO_STREAM_ERROR_DEVICE_NO_PERMISSION = 2,
        LOCAL_VIDEO_STREAM_ERROR_DEVICE_BUSY = 3, LOCAL_VIDEO_STREAM_ERROR_CAPTURE_FAILURE = 4, LOCAL_VIDEO_STREAM_ERROR_ENCODE_FAILURE = 5,
        LOCAL_VIDEO_STREAM_ERROR_DEVICE_NOT_FOUND = 8
    }

    public enum REMOTE_VIDEO_STATE
    {
        REMOTE_VIDEO_STATE_STOPPED = 0, REMOTE_VIDEO_STATE_STARTING = 1, REMOTE_VIDEO_STATE_DECODING = 2,
        REMOTE_VIDEO_STATE_FROZEN = 3, REMOTE_VIDEO_STATE_FAILED = 4
    }

    public enum REMOTE_VIDEO_STATE_REASON
    {
        REMOTE_VIDEO_STATE_REASON_INTERNAL = 0, REMOTE_VIDEO_STATE_REASON_NETWORK_CONGESTION = 1,
        REMOTE_VIDEO_STATE_REASON_NETWORK_RECOVERY = 2, REMOTE_VIDEO_STATE_REASON_LOCAL_MUTED = 3,
        REMOTE_VIDEO_STATE_REASON_LOCAL_UNMUTED = 4, REMOTE_VIDEO_STATE_REASON_REMOTE_MUTED = 5,
        REMOTE_VIDEO_STATE_REASON_REMOTE_UNMUTED = 6, REMOTE_VIDEO_STATE_REASON_REMOTE_OFFLINE = 7,
        REMOTE_VIDEO_STATE_REASON_SDK_IN_BACKGROUND = 12
    }

    public enum USER_OFFLINE_REASON_TYPE { USER_OFFLINE_QUIT = 0, USER_OFFLINE_DROPPED = 1, USER_OFFLINE_BECOME_AUDIENCE = 2 }

    public enum CHANNEL_PROFILE_TYPE
    {
        CHANNEL_PROFILE_COMMUNICATION = 0, CHANNEL_PROFILE_LIVE_BROADCASTING = 1, CHANNEL_PROFILE_GAME = 2, CHANNEL_PROFILE_CLOUD_GAMING = 3
    }

    public enum CLIENT_ROLE_TYPE { CLIENT_ROLE_BROADCASTER = 1, CLIENT_ROLE_AUDIENCE = 2 }

    public enum AUDIO_SCENARIO_TYPE { AUDIO_SCENARIO_DEFAULT = 0, AUDIO_SCENARIO_GAME_STREAMING = 3, AUDIO_SCENARIO_CHATROOM = 5, AUDIO_SCENARIO_MEETING = 8 }

    public class Optional<T>
    {
        T value;
        bool hasValue;
        public void SetValue(T v) { value = v; hasValue = true; }
        public T GetValue() => value;
        public bool HasValue() => hasValue;
    }

    public class RtcConnection
    {
        public string channelId;
        public uint localUid;
        public RtcConnection() { }
        public RtcConnection(string channelId, uint localUid) { this.channelId = channelId; this.localUid = localUid; }
    }

    /// <summary>
    /// The SDK's RtcStats carries many more call statistics, such as sent and received bytes and
    /// bitrates, but this stub keeps only two.
    /// </summary>
    public class RtcStats
    {
        public uint duration;
        public uint userCount;
    }

    public class RtcEngineContext
    {
        public string appId;
        public ulong context;
        public CHANNEL_PROFILE_TYPE channelProfile = CHANNEL_PROFILE_TYPE.CHANNEL_PROFILE_LIVE_BROADCASTING;
        public AUDIO_SCENARIO_TYPE audioScenario = AUDIO_SCENARIO_TYPE.AUDIO_SCENARIO_DEFAULT;
        public RtcEngineContext() { }
        public RtcEngineContext(string appId, ulong context, CHANNEL_PROFILE_TYPE channelProfile, AUDIO_SCENARIO_TYPE audioScenario)
        { this.appId = appId; this.context = context; this.channelProfile = channelProfile; this.audioScenario = audioScenario; }
    }

    /// <summary>
    /// This stub has only nine of the SDK's channel options; the SDK also has others, such as
    /// custom audio and video tracks.
    /// </summary>
    public class ChannelMediaOptions
    {
        public Optional<bool> publishCameraTrack = new Optional<bool>();
        public Optional<bool> publishMicrophoneTrack = new Optional<bool>();
        public Optional<bool> publishScreenTrack = new Optional<bool>();
        public Optional<bool> publishScreenCaptureVideo = new Optional<bool>();
        public Optional<bool> autoSubscribeAudio = new Optional<bool>();
        public Optional<bool> autoSubscribeVideo = new Optional<bool>();
        public Optional<CLIENT_ROLE_TYPE> clientRoleType = new Optional<CLIENT_ROLE_TYPE>();
        public Optional<CHANNEL_PROFILE_TYPE> channelProfile = new Optional<CHANNEL_PROFILE_TYPE>();
        public Optional<string> token = new Optional<string>();
    }

    /// <summary>
    /// The SDK's DataStreamConfig also has a syncWithAudio flag, which this stub lacks.
    /// </summary>
    public class DataStreamConfig
    {
        public bool ordered;
    }

    public class VideoDimensions
    {
        public int width = 640, height = 360;
        public VideoDimensions() { }
        public VideoDimensions(int width, int height) { this.width = width; this.height = height; }
    }

    public class Rectangle
    {
        public int x, y, width, height;
        public Rectangle() { }
        public Rectangle(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class VideoEncoderConfiguration
    {
        public VideoDimensions dimensions = new VideoDimensions(960, 540);
        public int frameRate = 15;
        public int bitrate;
    }

    public class ScreenVideoParameters
    {
        public VideoDimensions dimensions = new VideoDimensions(1280, 720);
        public int frameRate = 15;
        public int bitrate;
    }

    public class ScreenCaptureParameters2
    {
        public bool captureVideo = true;
        public ScreenVideoParameters videoParams = new ScreenVideoParameters();
    }

    public class ScreenCaptureParameters
    {
        public VideoDimensions dimensions = new VideoDimensions(1920, 1080);
        public int frameRate = 5;
        public int bitrate;
    }

    /// <summary>
    /// This stub declares only ten callbacks; the SDK's handler declares many more, which a
    /// subclass of this stub cannot override.
    /// </summary>
    public abstract class IRtcEngineEventHandler
    {
        public virtual void OnError(int err, string msg) { }
        public virtual void OnJoinChannelSuccess(RtcConnection connection, int elapsed) { }
        public virtual void OnLeaveChannel(RtcConnection connection, RtcStats stats) { }
        public virtual void OnUserJoined(RtcConnection connection, uint remoteUid, int elapsed) { }
        public virtual void OnUserOffline(RtcConnection connection, uint remoteUid, USER_OFFLINE_REASON_TYPE reason) { }
        public virtual void OnStreamMessage(RtcConnection connection, uint remoteUid, int streamId, byte[] data, uint length, ulong sentTs) { }
        public virtual void OnStreamMessageError(RtcConnection connection, uint remoteUid, int streamId, int code, int missed, int cached) { }
        public virtual void OnLocalVideoStateChanged(VIDEO_SOURCE_TYPE source, LOCAL_VIDEO_STREAM_STATE state, LOCAL_VIDEO_STREAM_ERROR errorCode) { }
        public virtual void OnRemoteVideoStateChanged(RtcConnection connection, uint remoteUid, REMOTE_VIDEO_STATE state, REMOTE_VIDEO_STATE_REASON reason, int elapsed) { }
        public virtual void OnUserMuteVideo(RtcConnection connection, uint remoteUid, bool muted) { }
    }
}
