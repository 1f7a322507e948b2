/*
 * Extends the title popup with a text field and a password field, both handed to one callback on
 * confirm. Display fills the title view, seeds both fields and stores the callback. It then resets
 * InputFieldExtra and sets the scrollbar to 1, so these are reset on every Display. The confirm
 * override runs the base confirm handling before reading the two fields.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ConfirmationPopup_TitleInputPassword : ConfirmationPopup_Title
    {
        public delegate void ConfirmButtonPressWithValue(string value, string password);

        public TMP_InputField InputField;
        public TMP_InputField InputFieldPassword;
        public InputFieldExtra InputFieldExtra;
        public Scrollbar Scrollbar;
        protected ConfirmButtonPressWithValue onConfirmButtonClickedWithValue;

        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, string title, string inputField, string inputFieldPassword, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked, ConfirmButtonPressWithValue onConfirmButtonClickedWithValue, bool showBackButton = true)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, title, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

            InputField.text = inputField;
            InputFieldPassword.text = inputFieldPassword;
            this.onConfirmButtonClickedWithValue = onConfirmButtonClickedWithValue;

            InputFieldExtra.ResetShowPassword();
            Scrollbar.value = 1;
        }

        protected override void ConfirmButtonClicked()
        {
            base.ConfirmButtonClicked();

            // Both fields are read only after the base handling has run, so the callback gets
            // their texts as they stand at that point.
            onConfirmButtonClickedWithValue(InputField.text, InputFieldPassword.text);
        }
    }

    // Call form of another version, tried only when no Display above takes the call (see ConfirmationPopup_TitleExtensions)
    public static class ConfirmationPopup_TitleInputPasswordExtensions
    {
        /// <summary>
        /// The old form's single callback becomes the two-value callback, and null fills the plain
        /// confirm slot.
        /// </summary>
        public static void Display(this ConfirmationPopup_TitleInputPassword popup, bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, string title, string inputField, string inputFieldPassword,
            ConfirmationPopup.CancelButtonPress onCancelButtonPress, ConfirmationPopup_TitleInputPassword.ConfirmButtonPressWithValue onConfirmButtonPress, bool showBackButton = true)
            => popup.Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, title, inputField, inputFieldPassword, onCancelButtonPress, null, onConfirmButtonPress, showBackButton);
    }
}
