// Stand-in for Agora.Rtc.VideoSurface (Agora RTC SDK for Unity 4.x): the component that shows a user's video.
// It keeps the user, channel and source it is set for and, while enabled, reports through OnTextureSizeModify the
// size of the picture the engine stand-in says that source sends (no pixels are drawn).
using UnityEngine;

namespace Agora.Rtc
{
    public delegate void OnTextureSizeModifyHandler(int width, int height);

    public class VideoSurface : MonoBehaviour
    {
        [SerializeField] protected uint Uid;
        [SerializeField] protected string ChannelId = "";
        [SerializeField] protected VIDEO_SOURCE_TYPE SourceType = VIDEO_SOURCE_TYPE.VIDEO_SOURCE_CAMERA_PRIMARY;
        [SerializeField] protected bool Enable = true;
        int shownWidth, shownHeight;

        public event OnTextureSizeModifyHandler OnTextureSizeModify;

        public void SetForUser(uint uid = 0, string channelId = "", VIDEO_SOURCE_TYPE source_type = VIDEO_SOURCE_TYPE.VIDEO_SOURCE_CAMERA_PRIMARY)
        {
            Uid = uid;
            ChannelId = channelId;
            SourceType = source_type;
            shownWidth = shownHeight = 0;
        }

        public void SetEnable(bool enable) => Enable = enable;

        protected virtual void Update()
        {
            if (!Enable || !(RtcEngine.Instance is RtcEngine engine) || !engine.TryGetVideoSize(Uid, SourceType, out var w, out var h)) return;
            if (w == shownWidth && h == shownHeight) return;
            shownWidth = w;
            shownHeight = h;
            OnTextureSizeModify?.Invoke(w, h);
        }
    }
}
