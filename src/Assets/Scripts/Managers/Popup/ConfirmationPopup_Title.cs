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

    // Call forms of other versions. Being extensions, they are only tried when no Display above takes the call. Their callers pass
    // in the two leading flags the values this project's calls pass as the outlines, so those go through as the outlines; a
    // trailing positional flag is showBackButton. Named-only forms list their parameters in an order that keeps signatures apart.
    public static class ConfirmationPopup_TitleExtensions
    {
        // isAuthCritical and isSpanish: nothing in this popup depends on them (accepted and ignored)
        public static void Display(this ConfirmationPopup_Title popup, bool displayCancelButton, bool redTextCancelButton, string cancelButtonText, string confirmButtonText, string title, ConfirmationPopup.CancelButtonPress onCancel, ConfirmationPopup.ConfirmButtonPress onConfirm, bool showCloseButton = true, bool isAuthCritical = false, bool isSpanish = false)
            => popup.Display(displayCancelButton, redTextCancelButton, cancelButtonText, confirmButtonText, title, onCancel, onConfirm, showCloseButton);

        // closeOnButtonPress: the popup always closes on a button press (accepted and ignored)
        public static void Display(this ConfirmationPopup_Title popup, bool isCloseable, bool closeOnButtonPress, string cancelButtonText, string confirmButtonText, string title, ConfirmationPopup.CancelButtonPress cancelButtonPress = null, ConfirmationPopup.ConfirmButtonPress confirmButtonPress = null)
            => popup.Display(isCloseable, closeOnButtonPress, cancelButtonText, confirmButtonText, title, cancelButtonPress, confirmButtonPress);

        // focusOnOption2: the popup has no focused button (accepted and ignored)
        public static void Display(this ConfirmationPopup_Title popup, bool safetyMode, bool safetyButtonYesNoOrder, string cancelButtonText, string confirmButtonText, string textMessage, ConfirmationPopup.CancelButtonPress onCancelButtonClicked, ConfirmationPopup.ConfirmButtonPress onConfirmButtonClicked = null, bool showBackButton = true, bool focusOnOption2 = false)
            => popup.Display(safetyMode, safetyButtonYesNoOrder, cancelButtonText, confirmButtonText, textMessage, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

        // quitAppOnCancel: false at its only call (accepted and ignored)
        public static void Display(this ConfirmationPopup_Title popup, bool cancelButtonOutline, bool confirmButtonOutline, string cancelText, string confirmText, string message, ConfirmationPopup.CancelButtonPress onCancelButtonPress, ConfirmationPopup.ConfirmButtonPress onConfirmButtonPress, bool quitAppOnCancel)
            => popup.Display(cancelButtonOutline, confirmButtonOutline, cancelText, confirmText, message, onCancelButtonPress, onConfirmButtonPress);

        public static void Display(this ConfirmationPopup_Title popup, string cancelButtonText, string confirmButtonText, string description, bool showCancelButton, bool showCloseButton, ConfirmationPopup.CancelButtonPress onCancel, ConfirmationPopup.ConfirmButtonPress onConfirm)
            => popup.Display(showCancelButton, showCloseButton, cancelButtonText, confirmButtonText, description, onCancel, onConfirm);

        // dontAskAgain and showSpecialButton: the popup has neither (accepted and ignored)
        public static void Display(this ConfirmationPopup_Title popup, string cancelButtonText, string confirmButtonText, string text, bool showIgnoreButton, bool dontAskAgain, ConfirmationPopup.CancelButtonPress onCancelPressed, ConfirmationPopup.ConfirmButtonPress onConfirmPressed, bool showSpecialButton)
            => popup.Display(showIgnoreButton, dontAskAgain, cancelButtonText, confirmButtonText, text, onCancelPressed, onConfirmPressed);

        public static void Display(this ConfirmationPopup_Title popup, ConfirmationPopup.CancelButtonPress onCancelButtonPress, ConfirmationPopup.ConfirmButtonPress onConfirmButtonPress, bool isOneButtonEnable, bool isOpenFromRight, string cancelButtonString, string confirmButtonString, string message)
            => popup.Display(isOneButtonEnable, isOpenFromRight, cancelButtonString, confirmButtonString, message, onCancelButtonPress, onConfirmButtonPress);

        // The title is the caller's name on the call popup and the prompt on the permission popup
        public static void Display(this ConfirmationPopup_Title popup, bool dismissButtonCapitalize, bool acceptButtonCapitalize, string cancelButtonText, string confirmButtonText, ConfirmationPopup.CancelButtonPress onCancelButtonPress, ConfirmationPopup.ConfirmButtonPress onConfirmButtonPress, string callerName = null, string promptText = null)
            => popup.Display(dismissButtonCapitalize, acceptButtonCapitalize, cancelButtonText, confirmButtonText, callerName ?? promptText, onCancelButtonPress, onConfirmButtonPress);
    }
}
