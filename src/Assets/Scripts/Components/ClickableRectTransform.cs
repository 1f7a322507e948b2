/*
 * Turns a click on this UI rect into its position relative to the rect and raises
 * OnPointerClickNormalized with it.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace App
{
    [RequireComponent(typeof(RectTransform))]
    public class ClickableRectTransform : AppComponent, IPointerClickHandler
    {
        [Serializable] public class NormalizedPositionEvent : UnityEvent<Vector2> { }

        // The click's position in the rect, from (0,0) bottom left to (1,1) top right
        public NormalizedPositionEvent OnPointerClickNormalized = new NormalizedPositionEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!enabled)
                return;

            var rectTransform = (RectTransform)transform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out var localPoint);

            var rect = rectTransform.rect;
            // The offset from the rect's corner is divided by its size: xMin -100, width 200 and
            // local x 0 give (0 + 100) / 200 = 0.5.
            OnPointerClickNormalized.Invoke(new Vector2((localPoint.x - rect.xMin) / rect.width, (localPoint.y - rect.yMin) / rect.height));
        }
    }
}
