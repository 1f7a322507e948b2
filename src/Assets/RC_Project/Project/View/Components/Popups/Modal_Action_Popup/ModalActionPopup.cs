/*
 * Adds an optional action button that closes the modal: Display hooks its click to HideNow, which
 * unhooks it again.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ModalActionPopup : ModalPopup
    {
        public Button Action;

        /// <summary>
        /// Declared new, not override, so calls through a ModalPopup reference skip the hook.
        /// </summary>
        public new void Display()
        {
            base.Display();

            if (Action != null)
            {
                Action.onClick.AddListener(OnActionButtonClicked);
            }
        }

        public new void HideNow()
        {
            base.HideNow();

            if (Action != null)
            {
                Action.onClick.RemoveListener(OnActionButtonClicked);
            }
        }

        private void OnActionButtonClicked()
        {
            HideNow();
        }
    }
}
