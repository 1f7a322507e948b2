/*
 * Shows a popup with optional title text that closes from its button or, if a checker is assigned,
 * an outside click. Open(string, Action) stores a close callback and sets the title, then calls
 * the plain Open, which registers the outside-click listener that Hide removes.
 */
using Desktop;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class GotItPopup : Popup
    {
        [SerializeField] private TextMeshProUGUI titleText;
        [SerializeField] private Button closeButton;
        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        private Action _onClose;

        protected new void Start()
        {
            base.Start();

            closeButton.onClick.AddListener(Hide);
        }

        public void Open()
        {
            SetInteractable(true);

            Show();

            if (outSideClickChecker)
            {
                outSideClickChecker.AddListener(Hide);
            }
        }

        public void Open(string text, Action onClose = null)
        {
            _onClose = onClose;

            // Blank text keeps the previous title.
            if (titleText && !string.IsNullOrWhiteSpace(text))
            {
                titleText.text = text;
            }

            Open();
        }

        protected override void Hide()
        {
            _onClose?.Invoke();
            // Cleared so a second Hide runs the callback only once.
            _onClose = null;

            base.Hide();

            if (outSideClickChecker)
            {
                outSideClickChecker.RemoveListener(Hide);
            }
        }

        public void SetInteractable(bool enable)
        {
            closeButton.interactable = enable;
        }
    }
}
