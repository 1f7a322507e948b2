using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ConfirmationPopup_Title : ConfirmationPopup
    {
        public TMP_Text TitleLabel;

        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, string title, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked = null, bool showBackButton = true)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

            TitleLabel.text = title;
        }
    }
}
