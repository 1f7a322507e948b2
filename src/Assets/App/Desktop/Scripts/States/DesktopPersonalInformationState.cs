/*
 * Base screen for editing a user's first name, last name and phone number. Enter fills the fields
 * from AuthManager.User, falling back to empty text and country index 0. Continue validates the
 * input through the virtual CanUpdatePersonalInformation, then builds a PhoneNumber and writes the
 * three values to the database. On success, the virtual UpdateUserInfo copies them into the cached
 * User. newPhoneNumber carries the built number from the write to the success callback, and Clear
 * resets it.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Aldalix.FiniteStateMachine;
using UnityEngine.UI;
using App;

namespace Desktop {
    public class DesktopPersonalInformationState : State
    {

        private DesktopStateMachine sm;

        /// <summary>
        /// None of these UI references are assigned in this class, yet Enter, Exit and validation
        /// use them directly, so they must be set before the state is entered.
        /// </summary>
        protected Canvas canvas;
        protected TMP_InputField firstNameInputField;
        protected TMP_InputField lastNameInputField;
        protected TMP_InputField phoneInputField;
        protected TMP_Dropdown phoneCountryCodeDropdown;
        protected Button backButton;
        protected Button mainActionButton;

        /// <summary>
        /// Built in UpdateFromDb and read again in UpdateUserInfo, so the object that was saved is
        /// the one cached on the user.
        /// </summary>
        protected PhoneNumber newPhoneNumber;

        /// <summary>
        /// The state name is a parameter, unlike the other states, so each subclass can register
        /// under its own name.
        /// </summary>
        public DesktopPersonalInformationState(string name, DesktopStateMachine stateMachine) : base(name, stateMachine)
        {
            sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            canvas.enabled = true;

            mainActionButton.onClick.AddListener(OnButtonContinueClicked);
            // The phone field is sanitized on each edit through
            // AppManager.SanitizedPhoneNumberInputField.
            phoneInputField.onValueChanged.AddListener(OnPhoneInputFieldValueChanged);
            backButton.onClick.AddListener(OnButtonBackClicked);

            // Each chain of null checks falls back to an empty string, so a missing user or a
            // partly filled profile shows blank fields instead of failing.
            phoneInputField.text = sm.AuthManager.User != null && sm.AuthManager.User.PhoneNumber != null && sm.AuthManager.User.PhoneNumber.Value != null ? sm.AuthManager.User.PhoneNumber.Value : "";
            firstNameInputField.text = sm.AuthManager.User != null && sm.AuthManager.User.FirstName != null ? sm.AuthManager.User.FirstName : "";
            lastNameInputField.text = sm.AuthManager.User != null && sm.AuthManager.User.LastName != null ? sm.AuthManager.User.LastName : "";

            // Without a stored country, index 0 is selected. The dropdown's index must follow the
            // same order as Country.GetSupportedCountryByIndex, which UpdateFromDb uses to map it
            // back.
            phoneCountryCodeDropdown.value = sm.AuthManager.User != null && sm.AuthManager.User.PhoneNumber != null && sm.AuthManager.User.PhoneNumber.Country != null ? sm.AuthManager.User.PhoneNumber.Country.GetIndexInSupportedCountriesList() : 0;
            // Needed after setting value from code so the dropdown's caption shows the new
            // selection.
            phoneCountryCodeDropdown.RefreshShownValue();

            AppManager.SetLoadingScreen(false);
        }

        public override void Exit() {
            base.Exit();

            canvas.enabled = false;
            mainActionButton.onClick.RemoveListener(OnButtonContinueClicked);
            phoneInputField.onValueChanged.RemoveListener(OnPhoneInputFieldValueChanged);
            backButton.onClick.RemoveListener(OnButtonBackClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Clear()
        {
            base.Clear();

            newPhoneNumber = null;
        }

        void OnButtonContinueClicked() {
            UpdatePersonalInformation();
        }

        void OnButtonBackClicked() {
            // Back always goes to homeState rather than to the previous state.
            sm.ChangeState(sm.homeState);
        }

        void OnPhoneInputFieldValueChanged(string svalue)
        {
            AppManager.SanitizedPhoneNumberInputField(svalue, phoneInputField);
        }

        protected void UpdatePersonalInformation() {
            if (CanUpdatePersonalInformation()) {
                UpdateFromDb();
            }
        }

        void UpdateFromDb() {
            // Pairs the field's text with the country at the dropdown's current index.
            this.newPhoneNumber = new PhoneNumber(phoneInputField.text, App.Country.GetSupportedCountryByIndex(phoneCountryCodeDropdown.value));
            // Keys are property names passed to UpdatePropertiesFromDb; the phone is stored as the
            // PhoneNumber object.
            Dictionary<string, object> keyValues = new Dictionary<string, object>();
            keyValues.Add("FirstName", firstNameInputField.text);
            keyValues.Add("LastName", lastNameInputField.text);
            keyValues.Add("PhoneNumber", newPhoneNumber);
            // Only a success callback is given, so the cached user changes only after the database
            // write succeeds.
            sm.AuthManager.User.UpdatePropertiesFromDb(keyValues, UpdateFromDbSuccess);
        }

        void UpdateFromDbSuccess() {
            UpdateUserInfo();
        }

        /// <summary>
        /// The base version copies the two names and newPhoneNumber into the cached user;
        /// subclasses can override it to do more.
        /// </summary>
        protected virtual void UpdateUserInfo()
        {
            sm.AuthManager.User.FirstName = firstNameInputField.text;
            sm.AuthManager.User.LastName = lastNameInputField.text;
            sm.AuthManager.User.PhoneNumber = newPhoneNumber;
        }

        /// <summary>
        /// The base version only hides the loading screen; subclasses can override it to move on.
        /// </summary>
        protected virtual void GoToNextState()
        {
            AppManager.SetLoadingScreen(false);
        }

        /// <summary>
        /// The names are checked after Trim but the phone as typed. A phone shorter than 7
        /// characters fails, so "555-12" (6 characters) is rejected with the second message.
        /// </summary>
        protected virtual bool CanUpdatePersonalInformation()
        {
            if (firstNameInputField.text.Trim().Equals("") || lastNameInputField.text.Trim().Equals("") || phoneInputField.text.Equals(""))
            {
                sm.Popup_ErrorMessagePopup.Display("Fill in your profile information", 3);
                return false;
            }

            if (phoneInputField.text.Length < 7) {
                sm.Popup_ErrorMessagePopup.Display("Fill in your phone number correctly", 3);
                return false;
            }

            return true;
        }

    }
}
