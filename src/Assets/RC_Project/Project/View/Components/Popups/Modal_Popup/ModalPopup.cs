/*
 * Modal popup that fills an optional message text and icon before showing; the parameterless
 * Display uses the inspector defaults, and HideNow exposes the protected Hide publicly.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ModalPopup : Popup
    {
        public Image Icon;
        public TMP_Text MessageText;

        public string DefaultMessage;
        public Sprite DefaultIcon;

        public void Display()
        {
            Display(DefaultMessage, DefaultIcon);
        }

        public void Display(string message, Sprite icon)
        {
            if (MessageText != null)
            {
                MessageText.text = message;
            }

            if (Icon != null)
            {
                // A null icon clears the sprite.
                Icon.sprite = icon;
            }

            Show();
        }

        public void HideNow()
        {
            Hide();
        }
    }
}
