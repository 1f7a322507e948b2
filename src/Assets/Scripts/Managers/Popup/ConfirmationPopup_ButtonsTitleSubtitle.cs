/*
 * Shows a confirmation popup with a title, a subtitle and a row of buttons that each report their
 * index to the caller. Display runs the base display and adds one listener per button, which
 * closes the popup before passing the index to the ButtonPress handler. It then fills the labels,
 * title and subtitle. Close removes the listeners so repeated Display calls don't stack them.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ConfirmationPopup_ButtonsTitleSubtitle : ConfirmationPopup
    {
        public List<Button> Buttons;
        public List<TMP_Text> ButtonsLabel;
        public TMP_Text Label_Title;
        public TMP_Text Label_Subtitle;

        protected ButtonPress OnButtonClicked;
        public delegate void ButtonPress(int buttonID);

        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, string title, string subtitle, List<string> buttonsLabelText, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked, ButtonPress onButtonClicked, bool showBackButton = true)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

            for (int i = 0; i < Buttons.Count; i++)
            {
                // Per-iteration copy, so each listener keeps its own index instead of the loop's
                // final value.
                int id = i;
                Buttons[id].onClick.AddListener(() => ConfirmButtonClicked(id));
            }

            if (ButtonsLabel != null && buttonsLabelText != null && ButtonsLabel.Count > 0 && buttonsLabelText.Count > 0)
            {
                // Unlike ConfirmationPopup_Buttons, a single text is not spread across all labels:
                // any count mismatch, such as 3 labels and 1 text, logs an error and leaves every
                // label unchanged.
                if (ButtonsLabel.Count == buttonsLabelText.Count)
                {
                    for (int i = 0; i < ButtonsLabel.Count; i++)
                        ButtonsLabel[i].text = buttonsLabelText[i];
                }
                else
                {
                    Debug.LogError("Could not set the buttons labels. Expected label text count does not match the buttons count.");
                }
            }

            OnButtonClicked = onButtonClicked;
            Label_Title.text = title;
            Label_Subtitle.text = subtitle;
        }

        public override void Close()
        {
            base.Close();

            for (int i = 0; i < Buttons.Count; i++)
            {
                Buttons[i].onClick.RemoveAllListeners();
            }
        }

        protected virtual void ConfirmButtonClicked(int buttonID)
        {
            Close();
            OnButtonClicked?.Invoke(buttonID);
        }
    }
}
