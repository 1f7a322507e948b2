/*
 * Displays and edits one email row of a scrolling list and reports changes back through callbacks.
 * SetData binds the cell to a Data item, its row index and two callbacks: each text edit sends the
 * index and new text, and a delete click sends the index. ShowWarning turns on a message and
 * outline, and the next edit turns them off. The cell is reused, so OnDisable removes its
 * listeners, unlinks the Data item and hides the warning visuals.
 */
using System;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace EmailScroller
{
    public class CellView : EnhancedScrollerCellView
    {
        /// <summary>
        /// Row index from the last SetData call, sent with both callbacks.
        /// </summary>
        private int _dataIndex;
        private Action<int, string> onInputFieldValueChanged;
        private Action<int> onButtonDeleteClicked;

        private Data data;

        public TMP_InputField InputField_Email;
        public Button Button_Delete;

        public TMP_Text WarningLabel;

        public GameObject Outline;
        
        private void OnEnable()
        {
            InputField_Email.onValueChanged.AddListener(EmailChanged);
            Button_Delete.onClick.AddListener(ButtonDeleteClicked);
        }

        private void OnDisable()
        {
            InputField_Email.onValueChanged.RemoveListener(EmailChanged);
            Button_Delete.onClick.RemoveListener(ButtonDeleteClicked);
            // Unlinks the item so it stops pointing at a cell that may next show another row.
            if (data != null)
            {
                data.CellView = null;
            }
            data = null;

            if (Outline)
            {
                Outline.SetActive(false);
            }

            if (WarningLabel)
            {
                WarningLabel.gameObject.SetActive(false);
            }
        }

        //This function is called in EmailScrollerController "GetCellView" function
        public void SetData(Data data, int dataIndex, Action<int, string> cellValueChanged, Action<int> onButtonDeleteClicked)
        {
            this._dataIndex = dataIndex;
            this.onInputFieldValueChanged = cellValueChanged;
            this.onButtonDeleteClicked = onButtonDeleteClicked;
            // Setting the text can raise onValueChanged and so call EmailChanged, which is why the
            // index and callbacks are assigned first.
            InputField_Email.text = data.Email;
            // The item's back-reference is set only on desktop; otherwise it is left unchanged.
            if (App.AppManager.instance.isDesktop)
            {
                data.CellView = this;
            }

            this.data = data;
        }

        // This function is fired every time the input value changes
        public void EmailChanged(string value)
        {
            // Fire the response delegate specified by the controller
            onInputFieldValueChanged.Invoke(this._dataIndex, value);

            // An edit clears the warning and its outline only while the warning is showing.
            if (WarningLabel && WarningLabel.gameObject.activeInHierarchy)
            {
                WarningLabel.gameObject.SetActive(false);

                if (Outline)
                {
                    Outline.SetActive(false);
                }
            }
        }

        public void ButtonDeleteClicked()
        {
            onButtonDeleteClicked.Invoke(_dataIndex);
        }

        public void ShowWarning(string message)
        {
            // Without a label the outline also stays as it is.
            if (!WarningLabel)
            {
                return;
            }

            WarningLabel.gameObject.SetActive(true);
            WarningLabel.text = message;

            if (Outline)
            {
                Outline.SetActive(true);
            }
        }
    }
}
