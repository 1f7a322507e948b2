/*
 * Shows a two-button confirmation dialog. Display wires the cancel, confirm and back handlers onto
 * whichever button objects are assigned, picks which design of each button pair is visible, writes
 * the label texts, stores the callbacks and shows the popup. Any press runs Close, which removes
 * the same listeners and hides the popup. Cancel and confirm presses then run the stored callback.
 * Display and Close are meant to be called in pairs, since each Display adds the listeners again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ConfirmationPopup : Popup
    {
        /// <summary>
        /// Every label in each list gets the same text, so both design variants read alike
        /// whichever one is visible.
        /// </summary>
        public List<TMP_Text> ConfirmButtonLabels = new List<TMP_Text>();
        public List<TMP_Text> CancelButtonLabels = new List<TMP_Text>();

        public Button BackButton;
        public Button CancelButtonDesign1;
        public Button CancelButtonDesign2;
        public Button ConfirmButtonDesign1;
        public Button ConfirmButtonDesign2;

        public Desktop.CheckOnOutsideClick OutSideClickChecker;
        protected CancelButtonPress onCancelButtonClicked;
        protected ConfirmButtonPress onConfirmButtonClicked;
        public delegate void CancelButtonPress();
        public delegate void ConfirmButtonPress();

        /// <summary>
        /// Only one design of each button is made active. For cancel, outline true shows Design2,
        /// but for confirm, outline true shows Design1. For example, cancelButtonOutline false with
        /// confirmButtonOutline true shows CancelButtonDesign1 and ConfirmButtonDesign1.
        /// </summary>
        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked = null, bool showBackButton = true)
        {
            //Close button clicked
            if (OutSideClickChecker && showBackButton)
                OutSideClickChecker.AddListener(BackButtonClicked);

            if (CancelButtonDesign1)
                CancelButtonDesign1.onClick.AddListener(CancelButtonClicked);
            if (CancelButtonDesign2)
                CancelButtonDesign2.onClick.AddListener(CancelButtonClicked);

            if (ConfirmButtonDesign1)
                ConfirmButtonDesign1.onClick.AddListener(ConfirmButtonClicked);
            if (ConfirmButtonDesign2)
                ConfirmButtonDesign2.onClick.AddListener(ConfirmButtonClicked);

            if (CancelButtonDesign1)
                CancelButtonDesign1.gameObject.SetActive(!cancelButtonOutline);
            if (CancelButtonDesign2)
                CancelButtonDesign2.gameObject.SetActive(cancelButtonOutline);

            if (ConfirmButtonDesign1)
                ConfirmButtonDesign1.gameObject.SetActive(confirmButtonOutline);
            if (ConfirmButtonDesign2)
                ConfirmButtonDesign2.gameObject.SetActive(!confirmButtonOutline);

            if (BackButton)
            {
                BackButton.gameObject.SetActive(showBackButton);
                // The back listener is added even when showBackButton is false; in that case the
                // button is only made inactive.
                BackButton.onClick.AddListener(BackButtonClicked);
            }

            for (int i = 0; i < ConfirmButtonLabels.Count; i++)
                ConfirmButtonLabels[i].text = confirmButtonText;

            for (int i = 0; i < CancelButtonLabels.Count; i++)
                CancelButtonLabels[i].text = cancelButtonText;

            // The callbacks are overwritten on every Display, so a press answers only the latest
            // call. A null confirm callback is skipped by the ?. in ConfirmButtonClicked.
            this.onCancelButtonClicked = onCancelButtonClicked;
            this.onConfirmButtonClicked = onConfirmButtonClicked;

            Show();
        }

        public virtual void Close()
        {
            if (OutSideClickChecker)
                OutSideClickChecker.RemoveListener(BackButtonClicked);

            if (CancelButtonDesign1)
                CancelButtonDesign1.onClick.RemoveListener(CancelButtonClicked);
            if (CancelButtonDesign2)
                CancelButtonDesign2.onClick.RemoveListener(CancelButtonClicked);

            if (ConfirmButtonDesign1)
                ConfirmButtonDesign1.onClick.RemoveListener(ConfirmButtonClicked);
            if (ConfirmButtonDesign2)
                ConfirmButtonDesign2.onClick.RemoveListener(ConfirmButtonClicked);

            if (BackButton)
                BackButton.onClick.RemoveListener(BackButtonClicked);

            Hide();
        }

        protected virtual void ConfirmButtonClicked()
        {
            // Closing before invoking lets the callback open this or another popup without the
            // Close here hiding it or removing its new listeners.
            Close();
            onConfirmButtonClicked?.Invoke();
        }

        void CancelButtonClicked()
        {
            Close();
            onCancelButtonClicked?.Invoke();
        }

        void BackButtonClicked()
        {
            Close();
        }
    }
}
