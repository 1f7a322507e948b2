// Stand-in for Agora.Rtc.IRtcEngine / RtcEngine (Agora RTC SDK for Unity 4.x). A channel is a folder
// <data>/agora/<channel>/ beside the Firebase data (env FIREBASE_DATA, default <persistentDataPath>/firebase):
// each host in it has a file <uid>.json saying whether it sends video and at what size, and stream messages are
// lines appended to messages.log. The engine polls the folder every 10 frames and reports the other users
// joining, leaving and turning video on/off, and their messages, to the event handler on the main thread.
// No audio or video flows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace Agora.Rtc
{
    public interface IRtcEngine
    {
        int Initialize(RtcEngineContext context);
        void InitEventHandler(IRtcEngineEventHandler engineEventHandler);
        int JoinChannel(string token, string channelId, string info = "", uint uid = 0);
        int JoinChannel(string token, string channelId, uint uid, ChannelMediaOptions options);
        int UpdateChannelMediaOptions(ChannelMediaOptions options);
        int LeaveChannel();
        int SetChannelProfile(CHANNEL_PROFILE_TYPE profile);
        int SetClientRole(CLIENT_ROLE_TYPE role);
        int EnableVideo();
        int DisableVideo();
        int EnableAudio();
        int DisableAudio();
        int EnableLocalVideo(bool enabled);
        int EnableLocalAudio(bool enabled);
        int MuteLocalVideoStream(bool mute);
        int MuteLocalAudioStream(bool mute);
        int StartPreview();
        int StopPreview();
        int SwitchCamera();
        int SetVideoEncoderConfiguration(VideoEncoderConfiguration config);
        int StartScreenCapture(ScreenCaptureParameters2 captureParams);
        int StartScreenCaptureByDisplayId(uint displayId, Rectangle regionRect, ScreenCaptureParameters captureParams);
        int StopScreenCapture();
        int CreateDataStream(ref int streamId, DataStreamConfig config);
        int SendStreamMessage(int streamId, byte[] data, uint length);
        void Dispose(bool sync = false);
    }

    public class RtcEngine : IRtcEngine
    {
        class Presence { public uint uid; public bool video; public int width, height; }

        static RtcEngine instance;
        public static IRtcEngine Instance => instance;
        public static IRtcEngine CreateAgoraRtcEngine() => instance ??= new RtcEngine();

        IRtcEngineEventHandler handler;
        bool initialized, joined;
        CHANNEL_PROFILE_TYPE profile = CHANNEL_PROFILE_TYPE.CHANNEL_PROFILE_LIVE_BROADCASTING;
        CLIENT_ROLE_TYPE role = CLIENT_ROLE_TYPE.CLIENT_ROLE_AUDIENCE;
        bool videoEnabled, preview, localVideo = true, videoMuted, audioEnabled = true, localAudio = true, audioMuted, screen, frontCamera = true;
        bool publishCamera = true, publishScreen;
        VideoDimensions cameraSize = new VideoDimensions(960, 540), screenSize = new VideoDimensions(1920, 1080);
        LOCAL_VIDEO_STREAM_STATE cameraState, screenState;
        RtcConnection connection;
        string channelDir;
        readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        readonly Dictionary<uint, Presence> remotes = new Dictionary<uint, Presence>();
        long messagesRead;
        int nextStreamId, frames;
        bool exitHooked;

        bool Host => profile == CHANNEL_PROFILE_TYPE.CHANNEL_PROFILE_COMMUNICATION || role == CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER;
        bool CameraOn => videoEnabled && localVideo;
        bool SendsCamera => publishCamera && CameraOn && !videoMuted;
        bool SendsScreen => publishScreen && screen;
        string PresenceFile => Path.Combine(channelDir, connection.localUid + ".json");
        string MessagesFile => Path.Combine(channelDir, "messages.log");
        int Elapsed => (int)clock.ElapsedMilliseconds;

        static string DataFolder() => Firebase.FirebaseApp.DataFolder;

        void Fire(Action<IRtcEngineEventHandler> call)
        {
            var h = handler;
            if (h != null) FrameLoop.Post(() => call(h));
        }

        /// <summary>
        /// Only channelProfile is read from the context. Unlike the SDK, joining works without a
        /// valid app ID.
        /// </summary>
        public int Initialize(RtcEngineContext context)
        {
            profile = context.channelProfile;
            initialized = true;
            return 0;
        }

        public void InitEventHandler(IRtcEngineEventHandler engineEventHandler) => handler = engineEventHandler;

        public int JoinChannel(string token, string channelId, string info = "", uint uid = 0) => JoinChannel(token, channelId, uid, null);

        /// <summary>
        /// The token is ignored, so any value, or none, joins. The SDK checks the token when the
        /// project uses an app certificate.
        /// </summary>
        public int JoinChannel(string token, string channelId, uint uid, ChannelMediaOptions options)
        {
            if (!initialized) return -7;
            if (joined) return -17;
            if (string.IsNullOrEmpty(channelId)) return -2;
            if (options != null) Apply(options);
            var name = string.Concat(channelId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            channelDir = Path.Combine(DataFolder(), "agora", name);
            Directory.CreateDirectory(channelDir);
            if (uid == 0)
                do uid = (uint)Random.Shared.Next(1, int.MaxValue); while (File.Exists(Path.Combine(channelDir, uid + ".json")));
            connection = new RtcConnection(channelId, uid);
            messagesRead = File.Exists(MessagesFile) ? new FileInfo(MessagesFile).Length : 0;
            remotes.Clear();
            joined = true;
            clock.Restart();
            if (!exitHooked) { exitHooked = true; AppDomain.CurrentDomain.ProcessExit += (s, e) => { if (joined) RemovePresence(); }; }
            Debug.Log($"[Agora] joined channel {channelId} as uid {uid}");
            var conn = connection;
            Fire(h => h.OnJoinChannelSuccess(conn, Elapsed));
            Refresh();
            FrameLoop.Post(Poll);
            FrameLoop.EveryFrame(() =>
            {
                if (!joined || connection != conn) return false;
                if (++frames % 10 == 0) Poll();
                return true;
            });
            return 0;
        }

        public int UpdateChannelMediaOptions(ChannelMediaOptions options)
        {
            Apply(options);
            Refresh();
            return 0;
        }

        void Apply(ChannelMediaOptions o)
        {
            if (o.publishCameraTrack.HasValue()) publishCamera = o.publishCameraTrack.GetValue();
            if (o.publishScreenTrack.HasValue()) publishScreen = o.publishScreenTrack.GetValue();
            if (o.publishScreenCaptureVideo.HasValue()) publishScreen = o.publishScreenCaptureVideo.GetValue();
            if (o.clientRoleType.HasValue()) role = o.clientRoleType.GetValue();
            if (o.channelProfile.HasValue()) profile = o.channelProfile.GetValue();
        }

        public int LeaveChannel()
        {
            if (!joined) return 0;
            var conn = connection;
            var stats = new RtcStats { duration = (uint)clock.Elapsed.TotalSeconds, userCount = (uint)remotes.Count + 1 };
            RemovePresence();
            joined = preview = false;
            remotes.Clear();
            Debug.Log($"[Agora] left channel {conn.channelId}");
            Fire(h => h.OnLeaveChannel(conn, stats));
            Refresh();
            return 0;
        }

        void RemovePresence()
        {
            try
            {
                File.Delete(PresenceFile);
                if (Directory.EnumerateFiles(channelDir, "*.json").Any()) return;
                File.Delete(MessagesFile);
                Directory.Delete(channelDir);
            }
            catch (IOException) { }
        }

        public int SetChannelProfile(CHANNEL_PROFILE_TYPE profile) { this.profile = profile; Refresh(); return 0; }
        public int SetClientRole(CLIENT_ROLE_TYPE role) { this.role = role; Refresh(); return 0; }
        public int EnableVideo() { videoEnabled = true; Refresh(); return 0; }
        public int DisableVideo() { videoEnabled = false; Refresh(); return 0; }
        public int EnableAudio() { audioEnabled = true; return 0; }
        public int DisableAudio() { audioEnabled = false; return 0; }
        public int EnableLocalVideo(bool enabled) { localVideo = enabled; Refresh(); return 0; }
        public int EnableLocalAudio(bool enabled) { localAudio = enabled; return 0; }
        public int MuteLocalVideoStream(bool mute) { videoMuted = mute; Refresh(); return 0; }
        public int MuteLocalAudioStream(bool mute) { audioMuted = mute; return 0; }
        public int StartPreview() { preview = true; Refresh(); return 0; }
        public int StopPreview() { preview = false; Refresh(); return 0; }
        /// <summary>
        /// Only a flag flips and no camera changes. The SDK switches between the front and rear
        /// cameras.
        /// </summary>
        public int SwitchCamera() { frontCamera = !frontCamera; return 0; }
        /// <summary>
        /// Only the dimensions are kept. Frame rate, bitrate and the other encoder settings have no
        /// effect in this stub.
        /// </summary>
        public int SetVideoEncoderConfiguration(VideoEncoderConfiguration config) { cameraSize = config.dimensions; Refresh(); return 0; }

        public int StartScreenCapture(ScreenCaptureParameters2 captureParams)
        {
            screenSize = captureParams.videoParams.dimensions;
            screen = captureParams.captureVideo;
            Refresh();
            return 0;
        }

        /// <summary>
        /// displayId and regionRect are ignored, so capture is reported at captureParams.dimensions
        /// for any display or region. The SDK captures the given display and region.
        /// </summary>
        public int StartScreenCaptureByDisplayId(uint displayId, Rectangle regionRect, ScreenCaptureParameters captureParams)
        {
            screenSize = captureParams.dimensions;
            screen = true;
            Refresh();
            return 0;
        }

        public int StopScreenCapture() { screen = false; Refresh(); return 0; }

        /// <summary>
        /// config is ignored, and ids keep counting up with no cap. The SDK allows only a few data
        /// streams per user.
        /// </summary>
        public int CreateDataStream(ref int streamId, DataStreamConfig config)
        {
            streamId = ++nextStreamId;
            return 0;
        }

        /// <summary>
        /// No size or rate limit is enforced here. The SDK rejects messages over 1 KB and limits
        /// how many go out per second.
        /// </summary>
        public int SendStreamMessage(int streamId, byte[] data, uint length)
        {
            if (!joined) return -113;
            if (streamId <= 0 || streamId > nextStreamId) return -2;
            var sent = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var line = Encoding.UTF8.GetBytes($"{connection.localUid} {streamId} {sent} {Convert.ToBase64String(data, 0, (int)length)}\n");
            Directory.CreateDirectory(channelDir);
            using (var f = new FileStream(MessagesFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                f.Write(line, 0, line.Length);
            return 0;
        }

        /// <summary>
        /// sync is ignored, and the engine is released at once in this stub.
        /// </summary>
        public void Dispose(bool sync = false)
        {
            LeaveChannel();
            handler = null;
            initialized = false;
            if (instance == this) instance = null;
        }

        // Reports the local camera and screen states that changed and rewrites this user's presence file.
        void Refresh()
        {
            var cam = !CameraOn || !(joined || preview) ? LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_STOPPED
                : joined ? LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_ENCODING : LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_CAPTURING;
            var scr = !screen ? LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_STOPPED
                : joined ? LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_ENCODING : LOCAL_VIDEO_STREAM_STATE.LOCAL_VIDEO_STREAM_STATE_CAPTURING;
            if (cam != cameraState) { cameraState = cam; Fire(h => h.OnLocalVideoStateChanged(VIDEO_SOURCE_TYPE.VIDEO_SOURCE_CAMERA_PRIMARY, cam, LOCAL_VIDEO_STREAM_ERROR.LOCAL_VIDEO_STREAM_ERROR_OK)); }
            if (scr != screenState) { screenState = scr; Fire(h => h.OnLocalVideoStateChanged(VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY, scr, LOCAL_VIDEO_STREAM_ERROR.LOCAL_VIDEO_STREAM_ERROR_OK)); }
            if (!joined) return;
            if (!Host) { try { File.Delete(PresenceFile); } catch (IOException) { } return; }
            var size = SendsScreen ? screenSize : cameraSize;
            var json = JsonConvert.SerializeObject(new Presence { uid = connection.localUid, video = SendsCamera || SendsScreen, width = size.width, height = size.height });
            var temp = PresenceFile + ".tmp";
            Directory.CreateDirectory(channelDir);
            File.WriteAllText(temp, json);
            File.Move(temp, PresenceFile, true);
        }

        void Poll()
        {
            if (!joined) return;
            var conn = connection;
            var seen = new Dictionary<uint, Presence>();
            foreach (var file in Directory.Exists(channelDir) ? Directory.GetFiles(channelDir, "*.json") : new string[0])
            {
                if (!uint.TryParse(Path.GetFileNameWithoutExtension(file), out var uid) || uid == conn.localUid) continue;
                try { seen[uid] = JsonConvert.DeserializeObject<Presence>(File.ReadAllText(file)); }
                catch (Exception e) when (e is IOException || e is JsonException) { if (remotes.TryGetValue(uid, out var old)) seen[uid] = old; }
            }
            foreach (var p in seen.Values)
            {
                if (!remotes.TryGetValue(p.uid, out var old))
                {
                    Fire(h => h.OnUserJoined(conn, p.uid, Elapsed));
                    if (p.video)
                    {
                        Fire(h => h.OnRemoteVideoStateChanged(conn, p.uid, REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_STARTING, REMOTE_VIDEO_STATE_REASON.REMOTE_VIDEO_STATE_REASON_INTERNAL, Elapsed));
                        Fire(h => h.OnRemoteVideoStateChanged(conn, p.uid, REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_DECODING, REMOTE_VIDEO_STATE_REASON.REMOTE_VIDEO_STATE_REASON_INTERNAL, Elapsed));
                    }
                }
                else if (old.video != p.video)
                {
                    Fire(h => h.OnUserMuteVideo(conn, p.uid, !p.video));
                    Fire(h => h.OnRemoteVideoStateChanged(conn, p.uid,
                        p.video ? REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_DECODING : REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_STOPPED,
                        p.video ? REMOTE_VIDEO_STATE_REASON.REMOTE_VIDEO_STATE_REASON_REMOTE_UNMUTED : REMOTE_VIDEO_STATE_REASON.REMOTE_VIDEO_STATE_REASON_REMOTE_MUTED, Elapsed));
                }
                remotes[p.uid] = p;
            }
            foreach (var gone in remotes.Values.Where(r => !seen.ContainsKey(r.uid)).ToList())
            {
                remotes.Remove(gone.uid);
                if (gone.video)
                    Fire(h => h.OnRemoteVideoStateChanged(conn, gone.uid, REMOTE_VIDEO_STATE.REMOTE_VIDEO_STATE_STOPPED, REMOTE_VIDEO_STATE_REASON.REMOTE_VIDEO_STATE_REASON_REMOTE_OFFLINE, Elapsed));
                Fire(h => h.OnUserOffline(conn, gone.uid, USER_OFFLINE_REASON_TYPE.USER_OFFLINE_QUIT));
            }
            ReadMessages(conn);
        }

        void ReadMessages(RtcConnection conn)
        {
            if (!File.Exists(MessagesFile)) { messagesRead = 0; return; }
            byte[] bytes;
            using (var f = new FileStream(MessagesFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (f.Length < messagesRead) messagesRead = 0;
                f.Seek(messagesRead, SeekOrigin.Begin);
                bytes = new byte[f.Length - messagesRead];
                int n = 0;
                while (n < bytes.Length) { int r = f.Read(bytes, n, bytes.Length - n); if (r == 0) break; n += r; }
            }
            int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            messagesRead += end;
            foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = line.Split(' ');
                if (parts.Length != 4 || !uint.TryParse(parts[0], out var from) || from == conn.localUid) continue;
                int streamId = int.Parse(parts[1]);
                ulong sent = ulong.Parse(parts[2]);
                var data = Convert.FromBase64String(parts[3]);
                Fire(h => h.OnStreamMessage(conn, from, streamId, data, (uint)data.Length, sent));
            }
        }

        // The size of the picture a VideoSurface set for this user and source would show, if any arrives.
        internal bool TryGetVideoSize(uint uid, VIDEO_SOURCE_TYPE source, out int width, out int height)
        {
            VideoDimensions size = null;
            if (source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY && screen) size = screenSize;
            else if (source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_CAMERA_PRIMARY && CameraOn && (joined || preview)) size = cameraSize;
            else if (source == VIDEO_SOURCE_TYPE.VIDEO_SOURCE_REMOTE && joined && remotes.TryGetValue(uid, out var r) && r.video)
                size = new VideoDimensions(r.width, r.height);
            width = size?.width ?? 0;
            height = size?.height ?? 0;
            return size != null;
        }
    }
}
