/*
 * Serializable pairing of an Agora video surface with the aspect-ratio fitter that sizes it.
 */
using UnityEngine;
using UnityEngine.UI;
using Agora.Rtc;

namespace Desktop
{
    [System.Serializable]
    public class VideoSurfaceEntity
    {
        public VideoSurface VideoSurface;
        public UnityEngine.UI.AspectRatioFitter AspectRatioFitter;
    }
}
