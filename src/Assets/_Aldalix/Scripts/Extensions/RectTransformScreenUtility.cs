using UnityEngine;

namespace Aldalix
{
    public static class RectTransformScreenUtility
    {
        /// <summary>
        /// Whether the bottom edge of the rect lies lower on screen than the given offset from the screen bottom
        /// </summary>
        public static bool IsBelowScreenBottom(this RectTransform rectTransform, float screenBottomOffset)
        {
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            return RectTransformUtility.WorldToScreenPoint(null, corners[0]).y < screenBottomOffset;
        }

        /// <summary>
        /// Set the distance of the rect's bottom edge from its parent's bottom anchor
        /// </summary>
        public static void SetBottom(this RectTransform rectTransform, float bottom)
        {
            rectTransform.offsetMin = new Vector2(rectTransform.offsetMin.x, bottom);
        }
    }
}
