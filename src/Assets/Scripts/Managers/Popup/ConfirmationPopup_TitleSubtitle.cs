using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ConfirmationPopup_TitleSubtitle : ConfirmationPopup_Title
    {
        public TMP_Text SubtitleLabel;

        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, string title, string subtitle, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked = null, bool showBackButton = true)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, title, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

            SubtitleLabel.text = subtitle;
        }
    }
}
