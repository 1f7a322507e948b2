/*
 * Extends the title popup with a text field whose contents go to a value callback when the popup
 * is confirmed. Display fills the title view, seeds the field and its character limit, and stores
 * the callback. The confirm override runs the base confirm handling before passing on the field's
 * text. The extension maps an older call shape onto Display and can also set the placeholder.
 */
using TMPro;

namespace App
{
    public class ConfirmationPopup_TitleInput : ConfirmationPopup_Title
    {
        public delegate void ConfirmButtonPressWithValue(string value);

        public TMP_InputField InputField;
        protected ConfirmButtonPressWithValue onConfirmButtonClickedWithValue;

        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, string title, string inputField, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked, ConfirmButtonPressWithValue onConfirmButtonClickedWithValue, bool showBackButton = true, int characterLimit = 0)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, title, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

            InputField.text = inputField;
            // On TMP_InputField a limit of 0, the default here, means no limit.
            InputField.characterLimit = characterLimit;
            this.onConfirmButtonClickedWithValue = onConfirmButtonClickedWithValue;
        }

        protected override void ConfirmButtonClicked()
        {
            base.ConfirmButtonClicked();

            onConfirmButtonClickedWithValue(InputField.text);
        }
    }

    // Call form of another version, tried only when no Display above takes the call (see ConfirmationPopup_TitleExtensions);
    // _closePopupWhenClickButtons: the popup always closes on a button press (accepted and ignored)
    public static class ConfirmationPopup_TitleInputExtensions
    {
        public static void Display(this ConfirmationPopup_TitleInput popup, bool _isCancelable, bool _textAsTitle, string _leftLabel, string _rightLabel, string _title, string _defaultText, string _placeholder,
            ConfirmationPopup.CancelButtonPress _onCancelButtonPress, ConfirmationPopup_TitleInput.ConfirmButtonPressWithValue _onProceedButtonPress, bool _closePopupWhenClickButtons = true, int _charCountLimit = 0)
        {
            // The old form has no plain confirm callback, so null goes in that slot, and
            // showBackButton is always true.
            popup.Display(_isCancelable, _textAsTitle, _leftLabel, _rightLabel, _title, _defaultText, _onCancelButtonPress, null, _onProceedButtonPress, true, _charCountLimit);
            // A null _placeholder keeps the text the placeholder already shows; otherwise the
            // placeholder graphic is cast to TMP_Text to set it.
            if (_placeholder != null)
                ((TMP_Text)popup.InputField.placeholder).text = _placeholder;
        }
    }
}
