/*
 * Drives a select-or-clear control. A click on any select button raises OnSelect, and a click on
 * any clear button raises OnClear and then blanks the display. Display writes the value's text
 * into every input field and shows one of two panels, depending on whether a value is present.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App
{
    public class ButtonSelect : AppComponent
    {
        public List<Button> Buttons_SelectValue = new List<Button>();
        public List<Button> Buttons_ClearValue = new List<Button>();
        public List<TMP_InputField> InputFields_Value = new List<TMP_InputField>();
        public GameObject Panel_NoValueSelected;
        public GameObject Panel_ValueSelected;
        public UnityEvent OnSelect = new UnityEvent();
        public UnityEvent OnClear = new UnityEvent();



        protected new void Start()
        {
            base.Start();
        }

        public void Display(object value)
        {
            SetInputFields(value);
            SetPanels(value);
        }



        /// <summary>
        /// Listeners are added on enable and removed on disable, so disabling and re-enabling the
        /// component does not register the handlers twice.
        /// </summary>
        private void OnEnable()
        {
            foreach(Button aux in Buttons_SelectValue) { aux.onClick.AddListener(SelectValue); }
            foreach(Button aux in Buttons_ClearValue){ aux.onClick.AddListener(ClearValue); }
        }

        private void OnDisable()
        {
            foreach (Button aux in Buttons_SelectValue) { aux.onClick.RemoveListener(SelectValue); }
            foreach (Button aux in Buttons_ClearValue) { aux.onClick.RemoveListener(ClearValue); }
        }

        private void SelectValue()
        {
            OnSelect.Invoke();
        }

        private void ClearValue()
        {
            OnClear.Invoke();
            // The display resets here, so OnClear subscribers do not have to refresh this control.
            Display(null);
        }

        private void SetInputFields(object value)
        {
            string stringValue = "";
            // Null gives an empty string and other values use ToString, so Display(42) writes "42"
            // into each field.
            if (value != null) { stringValue = value.ToString(); }
            foreach(TMP_InputField input in InputFields_Value)
            {
                input.text = stringValue;
            }
        }

        private void SetPanels(object value)
        {
            if(value == null)
            {
                Panel_NoValueSelected.SetActive(true);
                Panel_ValueSelected.SetActive(false);
                return;
            }

            Panel_NoValueSelected.SetActive(false);
            Panel_ValueSelected.SetActive(true);
        }

    }
}
