/*
 * Base for canvas-based popups, where visibility is just the Canvas enabled flag and Start turns
 * it off so popups begin hidden. Timed showing runs as DisplayCor, and Display restarts it so only
 * the latest timer hides the popup. ForceHide stops any timer and disables the canvas without
 * going through the overridable Hide.
 */
using System.Collections;
using UnityEngine;

namespace App
{
    [RequireComponent(typeof(Canvas))]
    public class Popup : AppComponent
    {
        protected const float DEFAULT_POPUP_DURATION = 3.0f;

        protected Canvas canvas;

        protected void Awake()
        {
            base.Awake();

            canvas = GetComponent<Canvas>();
        }

        protected new void Start()
        {
            base.Start();

            Hide();
        }

        public virtual IEnumerator DisplayCor(float duration = DEFAULT_POPUP_DURATION)
        {
            Show();
            yield return new WaitForSeconds(duration);
            Hide();
        }

        protected virtual void Hide()
        {
            canvas.enabled = false;
        }

        protected void Show()
        {
            canvas.enabled = true;
        }

        public void Display(float duration = DEFAULT_POPUP_DURATION)
        {
            StopAllCoroutines();
            StartCoroutine(DisplayCor(duration));
        }

        public void ForceHide()
        {
            StopAllCoroutines();
            canvas.enabled = false;
        }
    }
}
