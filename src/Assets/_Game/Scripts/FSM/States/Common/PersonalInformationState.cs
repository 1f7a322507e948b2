/*
 * A state-machine screen where the signed-in user edits their first name, last name and phone
 * number. Enter shows the canvas, attaches the button and phone-field listeners and fills the
 * fields from the current user, and Exit hides the canvas and removes those same listeners, so the
 * two must stay paired. Continue validates the fields, builds a PhoneNumber from the text and the
 * selected country and sends the three values to the database. Only the success callback copies
 * them onto the local user object. The canvas, input, dropdown and button fields are not assigned
 * in this class and must be set before Enter runs.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using App;

public class PersonalInformationState : State
{
    /// <summary>
    /// The machine kept with its concrete type, so AuthManager, the error popup and Back can be
    /// reached.
    /// </summary>
    private AppStateMachine _sm;

    protected Canvas canvas;
    protected TMP_InputField firstNameInputField;
    protected TMP_InputField lastNameInputField;
    protected TMP_InputField phoneInputField;
    protected TMP_Dropdown phoneCountryCodeDropdown;
    protected Button backButton;
    protected Button mainActionButton;
    /// <summary>
    /// Built in UpdateFromDb and held until the success callback copies it onto the user; Clear
    /// sets it back to null.
    /// </summary>
    protected PhoneNumber newPhoneNumber;

    public PersonalInformationState(AppStateMachine stateMachine) : base("PersonalInformationState", stateMachine) 
    {
        _sm = stateMachine;
    }

    /// <summary>
    /// Lets a derived state register under a name of its own instead of the default one.
    /// </summary>
    public PersonalInformationState(string name, AppStateMachine stateMachine) : base(name, stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
        canvas.enabled = true;
        mainActionButton.onClick.AddListener(OnButtonContinueClicked);
        phoneInputField.onValueChanged.AddListener(OnPhoneInputFieldValueChanged);
        backButton.onClick.AddListener(OnButtonBackClicked);
        // Each field falls back to an empty string when the user or a nested value is null, so
        // text typed on an earlier visit is overwritten on every entry.
        phoneInputField.text = _sm.AuthManager.User != null && _sm.AuthManager.User.PhoneNumber != null && _sm.AuthManager.User.PhoneNumber.Value != null ? _sm.AuthManager.User.PhoneNumber.Value : "";
        firstNameInputField.text = _sm.AuthManager.User != null && _sm.AuthManager.User.FirstName != null ? _sm.AuthManager.User.FirstName : "";
        lastNameInputField.text = _sm.AuthManager.User != null && _sm.AuthManager.User.LastName != null ? _sm.AuthManager.User.LastName : "";
        // Index 0 is selected when no country is stored.
        phoneCountryCodeDropdown.value = (_sm.AuthManager.User != null && _sm.AuthManager.User.PhoneNumber != null && _sm.AuthManager.User.PhoneNumber.Country != null) ? _sm.AuthManager.User.PhoneNumber.Country.GetIndexInSupportedCountriesList() : 0;
        // Needed so the dropdown caption matches the value set from code.
        phoneCountryCodeDropdown.RefreshShownValue();
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();
        canvas.enabled = false;
        // Mirrors Enter; without the removals each re-entry would add another handler and one
        // click would run the action several times.
        mainActionButton.onClick.RemoveListener(OnButtonContinueClicked);
        phoneInputField.onValueChanged.RemoveListener(OnPhoneInputFieldValueChanged);
        backButton.onClick.RemoveListener(OnButtonBackClicked);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();
    }

    public override void Clear()
    {
        base.Clear();
        newPhoneNumber = null;
    }

    private void OnButtonContinueClicked()
    {
        UpdatePersonalInformation();
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnPhoneInputFieldValueChanged(string svalue)
    {
        // Every edit is handed to the sanitizer together with the field itself, so the sanitizer
        // can rewrite the text in place.
        AppManager.SanitizedPhoneNumberInputField(svalue, phoneInputField);
    }

    protected void UpdatePersonalInformation()
    {
        if (CanUpdatePersonalInformation())
        {
            UpdateFromDb();
        }
    }

    private void UpdateFromDb()
    {
        // The dropdown index is turned back into a country through the supported-countries list,
        // the reverse of the lookup in Enter.
        newPhoneNumber = new PhoneNumber(phoneInputField.text, Country.GetSupportedCountryByIndex(phoneCountryCodeDropdown.value));
        Dictionary<string, object> updatedProperties = new Dictionary<string, object>()
        {
            { "FirstName", firstNameInputField.text },
            { "LastName", lastNameInputField.text },
            { "PhoneNumber", newPhoneNumber },
        };
        // Only a success callback is passed, and the user object is changed only there, so the
        // local fields stay as they were unless that callback runs.
        _sm.AuthManager.User.UpdatePropertiesFromDb(updatedProperties, UpdateFromDbSuccess, null, true);
    }

    private void UpdateFromDbSuccess()
    {
        UpdateUserInfo();
    }

    protected virtual void UpdateUserInfo()
    {
        _sm.AuthManager.User.FirstName = firstNameInputField.text;
        _sm.AuthManager.User.LastName = lastNameInputField.text;
        _sm.AuthManager.User.PhoneNumber = newPhoneNumber;
    }

    protected virtual void GoToNextState()
    {
        AppManager.SetLoadingScreen(false);
    }

    protected virtual bool CanUpdatePersonalInformation()
    {
        // The names are trimmed before the emptiness check, while the phone text is compared as
        // typed.
        if (firstNameInputField.text.Trim().Equals("") || lastNameInputField.text.Trim().Equals("") || phoneInputField.text.Equals(""))
        {
            _sm.Popup_ErrorMessagePopup.Display("Fill in your profile information", 3f);
            return false;
        }
        // For example, "12345" has length 5 and shows this popup, while "1234567" has length 7 and
        // passes.
        if (phoneInputField.text.Length < 7)
        {
            _sm.Popup_ErrorMessagePopup.Display("Fill in your phone number correctly", 3f);
            return false;
        }
        return true;
    }
}
