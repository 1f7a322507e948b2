/*
 * Lets a customer change their phone number. Enter fills the input with the current number and
 * selects its country in the dropdown. Each edit is sanitized and re-checked by Display, which
 * enables Save only for non-blank text. Save builds a new PhoneNumber from the input and the
 * selected country, sends it to the database and keeps it in a field so the success callback can
 * copy it to the in-memory user before going back.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace App
{
    public class CustomerChangePhoneNumber : Aldalix.FiniteStateMachine.State
    {
        private AppStateMachine _sm;
        /// <summary>
        /// Built when Save is clicked and held until the success callback. Clear resets it to null.
        /// </summary>
        private PhoneNumber newPhoneNumber;

        public CustomerChangePhoneNumber(AppStateMachine stateMachine) : base("CustomerChangePhoneNumber", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.CustomerViewsChangePhoneNumber_Canvas.enabled = true;

            _sm.CustomerViewsChangePhoneNumber_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.CustomerViewsChangePhoneNumber_Button_SaveChanges.onClick.AddListener(OnSaveChangesClicked);
            // Attached before the text is filled below, so filling it also runs the sanitizer and
            // Display.
            _sm.CustomerViewsChangePhoneNumber_InputField_Phone.onValueChanged.AddListener(OnPhoneChanged);

            _sm.CustomerViewsChangePhoneNumber_InputField_Phone.text = _sm.AuthManager.User.PhoneNumber.Value;
            // Dropdown positions follow the supported-countries list. The index computed here for
            // the current country is turned back into a country with GetSupportedCountryByIndex
            // when Save is clicked.
            _sm.CustomerViewsChangePhoneNumber_Dropdown_Phone.value = _sm.AuthManager.User.PhoneNumber.Country.GetIndexInSupportedCountriesList();
            _sm.CustomerViewsChangePhoneNumber_Dropdown_Phone.RefreshShownValue();

            // Display just below recomputes this from the field's text, so the button stays
            // disabled only when the current number is blank.
            _sm.CustomerViewsChangePhoneNumber_Button_SaveChanges.interactable = false;

            Display();
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();
            _sm.CustomerViewsChangePhoneNumber_Canvas.enabled = false;

            _sm.CustomerViewsChangePhoneNumber_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.CustomerViewsChangePhoneNumber_Button_SaveChanges.onClick.RemoveListener(OnSaveChangesClicked);
            _sm.CustomerViewsChangePhoneNumber_InputField_Phone.onValueChanged.RemoveListener(OnPhoneChanged);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();

            if (_sm.CustomerViewsChangePhoneNumber_InputField_Phone.text.Trim() == "")
            {
                _sm.CustomerViewsChangePhoneNumber_Button_SaveChanges.interactable = false;
                return;
            }
            _sm.CustomerViewsChangePhoneNumber_Button_SaveChanges.interactable = true;
        }
        public override void Clear()
        {
            base.Clear();

            newPhoneNumber = null;
        }

        private void OnPhoneChanged(string value)
        {
            // Sanitizes the field in place, then checks Save against the result.
            AppManager.SanitizedPhoneNumberInputField(value, _sm.CustomerViewsChangePhoneNumber_InputField_Phone);
            Display();
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnSaveChangesClicked()
        {
            // Uses the text as it stands when Save is clicked, together with the country at the
            // dropdown's index.
            newPhoneNumber = new PhoneNumber(_sm.CustomerViewsChangePhoneNumber_InputField_Phone.text, Country.GetSupportedCountryByIndex(_sm.CustomerViewsChangePhoneNumber_Dropdown_Phone.value));
            User user = _sm.AuthManager.User;

            System.Collections.Generic.Dictionary<string, object> updateFromDbFields = new();
            // The key is the property name PhoneNumber.
            updateFromDbFields.Add(nameof(user.PhoneNumber), newPhoneNumber);

            user.UpdatePropertiesFromDb(updateFromDbFields, OnUpdatedSuccess);
        }

        private void OnUpdatedSuccess()
        {
            AppManager.SetLoadingScreen(false);
            // The in-memory user changes only after the database update has succeeded.
            _sm.AuthManager.User.PhoneNumber = newPhoneNumber;
            _sm.Back();
        }
    }
}
