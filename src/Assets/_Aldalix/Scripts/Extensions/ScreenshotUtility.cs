using UnityEngine;

namespace Aldalix
{
    public static class ScreenshotUtility
    {
        /// <summary>
        /// Capture what the screen shows as a new texture
        /// </summary>
        public static Texture2D TakeScreenshot()
        {
            return ScreenCapture.CaptureScreenshotAsTexture();
        }
    }
}
