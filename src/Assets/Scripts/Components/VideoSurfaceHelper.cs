/*
 * Connects a CustomVideoSurface on the same GameObject to the AgoraManager's local or remote
 * surface list, and keeps a sibling AspectRatioFitter matching the surface's texture size. Load
 * and Unload mirror each other: Load subscribes to size changes and adds the surface to the list
 * chosen by VideoSurfaceType, and Unload unsubscribes and removes it. Both call Init first, which
 * lazily resolves the components and the manager, so neither depends on a Unity lifecycle method
 * having run. The three overlay setters only toggle GameObjects assigned in the Inspector.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    [RequireComponent(typeof(AspectRatioFitter))]
    [RequireComponent(typeof(CustomVideoSurface))]
    public class VideoSurfaceHelper : AppComponent
    {
        public enum VideoSurfaceTypes
        {
            Local = 0,
            Remote = 1,
        }

        /// <summary>
        /// Chooses which AgoraManager list Load and Unload use; any value other than Local goes to
        /// the remote list.
        /// </summary>
        public VideoSurfaceTypes VideoSurfaceType;
        public GameObject DisabledOverlay;
        public GameObject DisabledWithReasonOverlay;
        public TMP_Text DisabledWithReasonLabel;
        public GameObject WaitingForScreenshareOverlay;

        private CustomVideoSurface videoSurface;
        private AspectRatioFitter aspectRatioFitter;
        private AgoraManager _agoraManager;

        public void Load()
        {
            // Init must run first because videoSurface and _agoraManager stay null until it does.
            Init();
            videoSurface.OnTextureSizeModify += OnTextureSizeModify;
            if (VideoSurfaceType == VideoSurfaceTypes.Local)
            {
                _agoraManager.LocalVideoSurfaces.Add(videoSurface);
                return;
            }
            _agoraManager.RemoteVideoSurfaces.Add(videoSurface);
        }

        public void Unload()
        {
            Init();
            // Undoes the subscription made in Load; without it, repeated Load calls would stack
            // handlers on the same event.
            videoSurface.OnTextureSizeModify -= OnTextureSizeModify;
            if (VideoSurfaceType == VideoSurfaceTypes.Local)
            {
                _agoraManager.LocalVideoSurfaces.Remove(videoSurface);
                return;
            }
            _agoraManager.RemoteVideoSurfaces.Remove(videoSurface);
        }

        public void SetDisabledOverlayState(bool state)
        {
            if (DisabledOverlay)
            {
                DisabledOverlay.gameObject.SetActive(state);
                return;
            }
            Debug.LogError("DisabledOverlay is not assigned");
        }

        /// <summary>
        /// Unlike the other setters, unassigned references are skipped silently, and the label text
        /// is updated even when the overlay is being hidden.
        /// </summary>
        public void SetDisabledWithReasonOverlayState(bool state, string reason)
        {
            if (DisabledWithReasonLabel)
            {
                DisabledWithReasonLabel.text = reason;
            }
            if (DisabledWithReasonOverlay)
            {
                DisabledWithReasonOverlay.gameObject.SetActive(state);
            }
        }

        public void SetWaitingForBroadcastOverlayState(bool state)
        {
            if (WaitingForScreenshareOverlay)
            {
                WaitingForScreenshareOverlay.gameObject.SetActive(state);
                return;
            }
            Debug.LogError("WaitingForBroadcastOverlay is not assigned");
        }

        private void OnTextureSizeModify(int width, int height)
        {
            // Width over height as a float, e.g. 1280 by 720 gives about 1.78; a height of 0 gives
            // infinity or NaN rather than an exception, because the division is floating-point.
            aspectRatioFitter.aspectRatio = (float)width / height;
        }

        private void Init()
        {
            // Each field is resolved only while it is null by Unity's check, so repeated calls are
            // cheap and keep the first values found.
            if (!_agoraManager)
            {
                // The manager comes from whichever state machine matches the platform flag at the
                // time of the first call.
                _agoraManager = AppManager.instance.isDesktop
                    ? Desktop.DesktopStateMachine.Instance.AgoraManager
                    : AppStateMachine.Instance.AgoraManager;
            }
            if (!aspectRatioFitter)
            {
                aspectRatioFitter = GetComponent<AspectRatioFitter>();
            }
            if (!videoSurface)
            {
                videoSurface = GetComponent<CustomVideoSurface>();
            }
        }
    }
}
