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
            InputField.characterLimit = characterLimit;
            this.onConfirmButtonClickedWithValue = onConfirmButtonClickedWithValue;
        }

        protected override void ConfirmButtonClicked()
        {
            base.ConfirmButtonClicked();

            onConfirmButtonClickedWithValue(InputField.text);
        }
    }
}
