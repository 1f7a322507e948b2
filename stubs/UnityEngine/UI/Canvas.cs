// Stand-in for the UI side of UnityEngine (Unity engine, UI module): Canvas, CanvasGroup, CanvasRenderer
// and RectTransformUtility. Nothing is drawn: the components keep their values; a screen point is
// tested against a rect's corners as for a screen-space overlay canvas (world units are pixels).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] int m_SortingOrder;
        [SerializeField] bool m_OverrideSorting;
        [SerializeField] RenderMode m_RenderMode;
        [SerializeField, HideInInspector] Camera m_Camera;
        [SerializeField] float m_PlaneDistance = 100f;

        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public float scaleFactor { get; set; } = 1f;
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    foreach (var c in t.gameObject.GetComponents<Canvas>()) root = c;
                return root;
            }
        }

        /// <summary>
        /// Empty here; in Unity this forces every canvas to update its content, including a layout
        /// rebuild, before returning.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = Mathf.Clamp01(value); }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }

        // Whether the enabled CanvasGroups above a UI element let it be used (as Selectable checks).
        internal static bool AllowsInteraction(Component c)
        {
            for (var t = c.transform; t != null; t = t.parent)
                foreach (var g in t.gameObject.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        Color color = Color.white;
        float alpha = 1f;
        public Color GetColor() => color;
        public void SetColor(Color c) => color = c;
        public void SetAlpha(float a) => alpha = a;
        public void Clear() { }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            if (cam != null) for (int i = 0; i < 4; i++) corners[i] = cam.WorldToScreenPoint(corners[i]);
            // Only the axis-aligned box from corner 0 to corner 2 is tested, so for a rotated rect
            // the result can differ from Unity, which tests the point against the rect itself.
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // With a camera, Unity casts a ray onto the rect's plane and returns false when it
            // misses; here the point at the near plane is used, and the result is always true.
            Vector3 world = cam != null ? cam.ScreenToWorldPoint(new Vector3(screenPoint.x, screenPoint.y, cam.nearClipPlane)) : (Vector3)screenPoint;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }
    }
}
