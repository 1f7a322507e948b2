/*
 * Edits the signed-in user's phone number. Open prefills the input with the current number,
 * selects its country in the dropdown, and wires listeners that Close removes. Each edit passes
 * through AppManager.SanitizedPhoneNumberInputField, and then Display enables save only for
 * non-blank text. Save builds a PhoneNumber from the text and the chosen country and writes it to
 * the user record. On success it updates the in-memory user, invokes the caller's callback and
 * closes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class DesktopChangeUserPhoneNumberPanel : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button closeButton;
        [SerializeField] private TMP_InputField inputFieldPhone;
        [SerializeField] private TMP_Dropdown dropdownPhone;
        [SerializeField] private Button saveChangesButton;
        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;

        private App.PhoneNumber _newPhoneNumber;

        /// <summary>
        /// Supplied by the caller of Open and run after a successful save, so the caller can
        /// refresh what it shows.
        /// </summary>
        private Action _onPhoneNumberUpdate;

        public void Open(Action onPhoneNumberUpdate)
        {
            _sm = DesktopStateMachine.Instance;

            _onPhoneNumberUpdate = onPhoneNumberUpdate;

            canvas.enabled = true;

            closeButton.onClick.AddListener(Close);
            saveChangesButton.onClick.AddListener(OnSaveChangesClicked);
            inputFieldPhone.onValueChanged.AddListener(OnPhoneChanged);
            outSideClickChecker.AddListener(Close);

            // Assigned after the change listener is attached, so a changed value goes through
            // OnPhoneChanged and its sanitizer.
            inputFieldPhone.text = _sm.AuthManager.User.PhoneNumber.Value;

            // The dropdown index follows the supported-country list order; save maps it back with
            // GetSupportedCountryByIndex, so both must use the same list.
            dropdownPhone.value = _sm.AuthManager.User.PhoneNumber.Country.GetIndexInSupportedCountriesList();
            dropdownPhone.RefreshShownValue();

            // Set default to disabled
            saveChangesButton.interactable = false;

            Display();
        }

        public void Close()
        {
            canvas.enabled = false;

            closeButton.onClick.RemoveListener(Close);
            saveChangesButton.onClick.RemoveListener(OnSaveChangesClicked);
            inputFieldPhone.onValueChanged.RemoveListener(OnPhoneChanged);
            outSideClickChecker.RemoveListener(Close);

            // Only OnSaveChangesClicked sets this, building a fresh instance on each save.
            _newPhoneNumber = null;

        }

        private void Display()
        {
            saveChangesButton.interactable = !(string.IsNullOrWhiteSpace(inputFieldPhone.text.Trim()));
        }

        private void OnPhoneChanged(string value)
        {
            //Sanitize input
            App.AppManager.SanitizedPhoneNumberInputField(value, inputFieldPhone);
            
            Display();
        }

        private void OnSaveChangesClicked()
        {
            // Built from the field text and dropdown at save time. It is kept in a field so that
            // OnUpdatedSuccess assigns this same instance to the in-memory user.
            _newPhoneNumber = new App.PhoneNumber(inputFieldPhone.text, App.Country.GetSupportedCountryByIndex(dropdownPhone.value));
            //Update user information

            _sm.AuthManager.User
                .UpdatePropertiesFromDb(new Dictionary<string, object>
                {
                    {"PhoneNumber", _newPhoneNumber}
                }, OnUpdatedSuccess, null, true);
        }

        private void OnUpdatedSuccess()
        {
            App.AppManager.SetLoadingScreen(false);
            // The in-memory user changes only after the database write has reported success.
            _sm.AuthManager.User.PhoneNumber = _newPhoneNumber;
            _onPhoneNumberUpdate?.Invoke();
            Close();
        }
    }
}
