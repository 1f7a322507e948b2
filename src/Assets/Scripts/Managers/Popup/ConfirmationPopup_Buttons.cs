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

        bool _positiveButtonShown;
        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, List<string> buttonsLabelText, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked, ButtonPress onButtonClicked, bool showBackButton = true)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);

            for (int i = 0; i < Buttons.Count; i++)
            {
                int id = i;
                Buttons[id].onClick.AddListener(() => ConfirmButtonClicked(id));
            }

            OnButtonClicked = onButtonClicked;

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

            for (int i = 0; i < Buttons.Count; i++)
            {
                Buttons[i].onClick.RemoveAllListeners();
            }

            if (Buttons.Count > 1 && _positiveButtonShown)
            {
                Buttons[0].gameObject.SetActive(true);
                Buttons[1].gameObject.SetActive(false);
                _positiveButtonShown = !_positiveButtonShown;
            }
        }

        protected virtual void ConfirmButtonClicked(int buttonID)
        {
            Close();
            OnButtonClicked?.Invoke(buttonID);
        }
    }
}
