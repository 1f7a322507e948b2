/*
 * Shows a confirmation popup with an extra row of buttons, each reporting its index to the
 * caller's ButtonPress handler. Both Display forms first run the base display, then add one
 * listener per button that closes the popup and passes the index on. One form fills labels from a
 * list; the other writes one text to every label and can swap which of the first two buttons is
 * visible. Close strips those listeners and undoes the swap, so the next Display starts from the
 * default state. The extension class maps older call shapes onto these two forms.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ConfirmationPopup_Buttons : ConfirmationPopup
    {
        public List<Button> Buttons;
        public List<TMP_Text> ButtonsLabel;
        protected ButtonPress OnButtonClicked;
        public delegate void ButtonPress(int buttonID);

        /// <summary>
        /// True while the string Display has hidden button 0 and shown button 1; Close reads it to
        /// restore that pair.
        /// </summary>
        bool _positiveButtonShown;
        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, List<string> buttonsLabelText, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked, ButtonPress onButtonClicked, bool showBackButton = true)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

            for (int i = 0; i < Buttons.Count; i++)
            {
                // Copies the loop index so each listener keeps its own ID; capturing i directly
                // would give every button the final value, Buttons.Count.
                int id = i;
                Buttons[id].onClick.AddListener(() => ConfirmButtonClicked(id));
            }

            OnButtonClicked = onButtonClicked;

            // Labels are set only when both lists exist and hold items. Equal counts pair labels
            // by index. Otherwise one text goes on every label, while two or more mismatched texts
            // only log an error: 3 labels with ["OK"] all read OK, but 3 labels with 2 texts stay
            // unchanged.
            if (ButtonsLabel != null && buttonsLabelText != null && ButtonsLabel.Count >= 1 && buttonsLabelText.Count >= 1)
            {
                if (ButtonsLabel.Count == buttonsLabelText.Count)
                {
                    for (int i = 0; i < ButtonsLabel.Count; i++)
                        ButtonsLabel[i].text = buttonsLabelText[i];
                } else
                {
                    if (buttonsLabelText.Count >= 2)
                    {
                        Debug.LogError("Can't set labels to buttons: wrong q-ty of labels or buttons");
                    } else
                    {
                        foreach (TMP_Text text in ButtonsLabel)
                            text.text = buttonsLabelText[0];
                    }
                }
            }
        }
        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, string buttonsLabelText, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked, ButtonPress onButtonClicked, bool showBackButton = true, bool leftButtonPositive = false)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

            for (int i = 0; i < Buttons.Count; i++)
            {
                int id = i;
                Buttons[id].onClick.AddListener(() => ConfirmButtonClicked(id));
            }

            // With at least two buttons, only one of the first pair is shown: leftButtonPositive
            // true shows button 1 and hides button 0, and false does the reverse. A lone button is
            // left as it is.
            if (Buttons.Count > 1)
            {
                Buttons[0].gameObject.SetActive(!leftButtonPositive);
                Buttons[1].gameObject.SetActive(leftButtonPositive);
                _positiveButtonShown = leftButtonPositive;
            }

            foreach (TMP_Text text in ButtonsLabel)
                text.text = buttonsLabelText;

            OnButtonClicked = onButtonClicked;
        }

        public override void Close()
        {
            base.Close();

            // Display adds listeners on every call, so clearing them here keeps repeated showings
            // from stacking handlers on one button.
            for (int i = 0; i < Buttons.Count; i++)
            {
                Buttons[i].onClick.RemoveAllListeners();
            }

            // Undoes a swap from the string Display: button 0 is shown again, button 1 is hidden
            // and the flag is cleared.
            if (Buttons.Count > 1 && _positiveButtonShown)
            {
                Buttons[0].gameObject.SetActive(true);
                Buttons[1].gameObject.SetActive(false);
                _positiveButtonShown = !_positiveButtonShown;
            }
        }

        /// <summary>
        /// Close runs first, so the caller's handler sees the popup already reset. If that handler
        /// displays this popup again, its fresh listeners survive instead of being stripped by a
        /// later Close.
        /// </summary>
        protected virtual void ConfirmButtonClicked(int buttonID)
        {
            Close();
            OnButtonClicked?.Invoke(buttonID);
        }
    }

    // Call forms of other versions, tried only when no Display above takes the call (see ConfirmationPopup_TitleExtensions).
    // useRedForDelete, destroyOnDisable, showProgressBar and keepOpenOnButtonClicked: the popup has none of these (accepted and ignored)
    public static class ConfirmationPopup_ButtonsExtensions
    {
        /// <summary>
        /// useRedForDelete goes into the confirmButtonOutline slot, and showBackButton takes its
        /// default of true.
        /// </summary>
        public static void Display(this ConfirmationPopup_Buttons popup, bool displayCancelAndConfirmButtons, bool useRedForDelete, string cancelButtonText, string confirmButtonText, List<string> buttons,
            ConfirmationPopup.CancelButtonPress onCancelPress, ConfirmationPopup.ConfirmButtonPress onConfirmPress, ConfirmationPopup_Buttons.ButtonPress onButtonDown, bool destroyOnDisable)
            => popup.Display(displayCancelAndConfirmButtons, useRedForDelete, cancelButtonText, confirmButtonText, buttons, onCancelPress, onConfirmPress, onButtonDown);

        public static void Display(this ConfirmationPopup_Buttons popup, bool showCancelButton, bool showConfirmButton, string cancelButtonText, string confirmButtonText, List<string> buttonText,
            ConfirmationPopup.CancelButtonPress cancelCallback, ConfirmationPopup.ConfirmButtonPress confirmCallback, ConfirmationPopup_Buttons.ButtonPress onButtonClicked, bool showProgressBar, bool keepOpenOnButtonClicked = false)
            => popup.Display(showCancelButton, showConfirmButton, cancelButtonText, confirmButtonText, buttonText, cancelCallback, confirmCallback, onButtonClicked);

        public static void Display(this ConfirmationPopup_Buttons popup, bool showCancelButton, bool showConfirmButton, string cancelButtonText, string confirmButtonText, string buttonText,
            ConfirmationPopup.CancelButtonPress cancelCallback, ConfirmationPopup.ConfirmButtonPress confirmCallback, ConfirmationPopup_Buttons.ButtonPress onButtonClicked, bool showProgressBar, bool keepOpenOnButtonClicked = false)
            => popup.Display(showCancelButton, showConfirmButton, cancelButtonText, confirmButtonText, buttonText, cancelCallback, confirmCallback, onButtonClicked);

        public static void Display(this ConfirmationPopup_Buttons popup, bool showCancelButton, bool showCloseButton, string cancelButtonText, string confirmButtonText, List<string> actionButtonTexts,
            ConfirmationPopup.CancelButtonPress onCancel, ConfirmationPopup.ConfirmButtonPress onConfirm, ConfirmationPopup_Buttons.ButtonPress onButtonPressed)
            => popup.Display(showCancelButton, showCloseButton, cancelButtonText, confirmButtonText, actionButtonTexts, onCancel, onConfirm, onButtonPressed);

        /// <summary>
        /// Callbacks come first in this form; isOneButtonEnable and isOpenFromRight fill the two
        /// outline slots.
        /// </summary>
        public static void Display(this ConfirmationPopup_Buttons popup, ConfirmationPopup.CancelButtonPress onCancelButtonPress, ConfirmationPopup.ConfirmButtonPress onConfirmButtonPress, ConfirmationPopup_Buttons.ButtonPress onButtonPress,
            bool isOneButtonEnable, bool isOpenFromRight, string cancelButtonString, string confirmButtonString, List<string> buttonList)
            => popup.Display(isOneButtonEnable, isOpenFromRight, cancelButtonString, confirmButtonString, buttonList, onCancelButtonPress, onConfirmButtonPress, onButtonPress);
    }
}
