/*
 * Adds a subtitle line to the title popup: Display shows the title view through the base overload,
 * then writes the subtitle label.
 */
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

    // Call forms of other versions, tried only when no Display above takes the call (see ConfirmationPopup_TitleExtensions)
    public static class ConfirmationPopup_TitleSubtitleExtensions
    {
        /// <summary>
        /// Older form with underscored names; each argument goes to the same slot, with
        /// showCloseButton as showBackButton. Positional calls of this shape already fit the
        /// instance Display, so this form is reached only through its own parameter names.
        /// </summary>
        public static void Display(this ConfirmationPopup_TitleSubtitle popup, bool _isCancelable, bool confirmButtonOutline, string _leftLabel, string _rightLabel, string _title, string _subtitle, ConfirmationPopup.CancelButtonPress _onCancelButtonPress, ConfirmationPopup.ConfirmButtonPress _onProceedButtonPress, bool showCloseButton = true)
            => popup.Display(_isCancelable, confirmButtonOutline, _leftLabel, _rightLabel, _title, _subtitle, _onCancelButtonPress, _onProceedButtonPress, showCloseButton);
    }
}
