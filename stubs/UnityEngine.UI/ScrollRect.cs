// Stand-in for UnityEngine.UI.ScrollRect (Unity UI): keeps the scroll position (normalized, 0..1 per
// axis), velocity and settings. As in Unity, a position change is reported by onValueChanged in the
// next LateUpdate and passed to the scrollbars, and moving a scrollbar moves the position.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField, HideInInspector] RectTransform m_Content;
        [SerializeField, HideInInspector] RectTransform m_Viewport;
        [SerializeField, HideInInspector] Scrollbar m_HorizontalScrollbar;
        [SerializeField, HideInInspector] Scrollbar m_VerticalScrollbar;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_Elasticity = 0.1f;
        [SerializeField] bool m_Inertia = true;
        [SerializeField] float m_DecelerationRate = 0.135f;
        [SerializeField] float m_ScrollSensitivity = 1f;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        [SerializeField] Vector2 m_Position = new Vector2(0f, 1f);
        [NonSerialized] Vector2 reported = new Vector2(0f, 1f);
        [NonSerialized] Scrollbar listenedH, listenedV;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        /// <summary>
        /// Only stored here: nothing in this stub moves the position by the velocity, while Unity's
        /// LateUpdate applies inertia and elasticity with it.
        /// </summary>
        public Vector2 velocity { get; set; }

        public Vector2 normalizedPosition
        {
            get => m_Position;
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        public float horizontalNormalizedPosition { get => m_Position.x; set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => m_Position.y; set => SetNormalizedPosition(value, 1); }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_MovementType == MovementType.Clamped) value = Mathf.Clamp01(value);
            if (axis == 0) m_Position.x = value; else m_Position.y = value;
        }


        void Listen()
        {
            listenedH?.onValueChanged.RemoveListener(SetHorizontal);
            listenedV?.onValueChanged.RemoveListener(SetVertical);
            listenedH = isActiveAndEnabled ? m_HorizontalScrollbar : null;
            listenedV = isActiveAndEnabled ? m_VerticalScrollbar : null;
            listenedH?.onValueChanged.AddListener(SetHorizontal);
            listenedV?.onValueChanged.AddListener(SetVertical);
        }

        void SetHorizontal(float value) => SetNormalizedPosition(value, 0);
        void SetVertical(float value) => SetNormalizedPosition(value, 1);

        protected virtual void OnEnable() => Listen();
        protected virtual void OnDisable() { Listen(); velocity = Vector2.zero; }

        protected virtual void LateUpdate()
        {
            if (m_Position.x == reported.x && m_Position.y == reported.y) return;
            reported = m_Position;
            if (m_HorizontalScrollbar) m_HorizontalScrollbar.value = m_Position.x;
            if (m_VerticalScrollbar) m_VerticalScrollbar.value = m_Position.y;
            m_OnValueChanged.Invoke(m_Position);
        }

        public virtual void OnBeginDrag(PointerEventData eventData) => velocity = Vector2.zero;
        /// <summary>
        /// These do nothing here; in Unity a drag or a scroll-wheel turn moves the content, which
        /// changes the position and velocity.
        /// </summary>
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData) { }
    }

    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }
}
