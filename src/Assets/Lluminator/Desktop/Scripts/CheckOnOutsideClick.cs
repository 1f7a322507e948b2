/*
 * Fires onOutSideClick when a left click lands outside all listed panels. AddListener enables the
 * component so Update polls clicks, and RemoveListener disables it unless keepListening is true.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Desktop
{
    public class CheckOnOutsideClick : MonoBehaviour
    {
        [SerializeField] List<RectTransform> panels;
        public UnityEvent onOutSideClick;
        static readonly WaitForSeconds Waiter = new WaitForSeconds(0.1f);

        void Update()
        {
            if (Input.GetMouseButtonDown(0))
            {
                ClickCheck();
            }
        }

        public void AddListener(UnityAction action)
        {
            enabled = true;
            onOutSideClick.AddListener(action);
        }

        public void RemoveListener(UnityAction action, bool keepListening = false)
        {
            onOutSideClick.RemoveListener(action);
            // Passing keepListening as false stops Update polling even if other listeners are
            // still subscribed.
            enabled = keepListening;
        }

        void ClickCheck()
        {
            if (panels.Count < 1) return;

            var mousePos = UnityEngine.InputSystem.Pointer.current.position.ReadValue();

            // Any one panel containing the pointer suppresses the event, and an empty list never
            // fires it.
            foreach (var panel in panels)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(panel, mousePos))
                    return;
            }

            onOutSideClick.Invoke();
        }
    }
}
