/*
 * Screen state where a salesperson changes their phone number, made of a country chosen from a
 * dropdown and a number typed into an input field. Enter prefills both from the signed-in user and
 * hooks the listeners that Exit later removes. Each edit passes the text through
 * AppManager.SanitizedPhoneNumberInputField and reruns Display, which enables Save only for
 * non-blank input. Saving builds a PhoneNumber and writes it to the database; on success it is
 * copied onto the local user and the screen goes back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
	public class SalespersonChangePhoneNumber : State
	{
        private AppStateMachine _sm; //state machine is mainly used to reference the script that stores all the screens. ie. our app state machine

        /// <summary>
        /// Built in OnSaveChangesClicked and kept until the success callback, so the same object
        /// that was saved is the one assigned to the user; Clear resets it to null.
        /// </summary>
        private PhoneNumber newPhoneNumber;

        public SalespersonChangePhoneNumber(AppStateMachine stateMachine) : base("SalespersonChangePhoneNumber", stateMachine)
		{
			_sm = stateMachine;
        }

		public override void Enter()
		{
			base.Enter();

            _sm.SalespersonViewsChangePhoneNumber_Canvas.enabled = true;

            _sm.SalespersonViewsChangePhoneNumber_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsChangePhoneNumber_Button_SaveChanges.onClick.AddListener(OnSaveChangesClicked);

            _sm.SalespersonViewsChangePhoneNumber_InputField_Phone.onValueChanged.AddListener(OnPhoneChanged);

            _sm.SalespersonViewsChangePhoneNumber_InputField_Phone.text = _sm.AuthManager.User.PhoneNumber.Value;
            // The dropdown index comes from the country's position in the supported countries
            // list, and RefreshShownValue updates the dropdown's caption to match the new value.
            _sm.SalespersonViewsChangePhoneNumber_Dropdown_Phone.value = _sm.AuthManager.User.PhoneNumber.Country.GetIndexInSupportedCountriesList();
            _sm.SalespersonViewsChangePhoneNumber_Dropdown_Phone.RefreshShownValue();
            // Save starts disabled, but the Display call below recomputes it from the prefilled
            // text.
            _sm.SalespersonViewsChangePhoneNumber_Button_SaveChanges.interactable = false;

            Display();
        }

		public override void UpdateLogic()
		{
			base.UpdateLogic();
		}

		public override void Exit()
		{
			base.Exit();

            _sm.SalespersonViewsChangePhoneNumber_Canvas.enabled = false;

            _sm.SalespersonViewsChangePhoneNumber_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsChangePhoneNumber_Button_SaveChanges.onClick.RemoveListener(OnSaveChangesClicked);

            _sm.SalespersonViewsChangePhoneNumber_InputField_Phone.onValueChanged.RemoveListener(OnPhoneChanged);
        }

		public override bool Validate()
		{
            return true;
        }

		public override void Display()
		{
			base.Display();

            if (_sm.SalespersonViewsChangePhoneNumber_InputField_Phone.text.Trim() == "")
                _sm.SalespersonViewsChangePhoneNumber_Button_SaveChanges.interactable = false;
            else
                _sm.SalespersonViewsChangePhoneNumber_Button_SaveChanges.interactable = true;
        }

		public override void Clear()
		{
			base.Clear();
            newPhoneNumber = null;
        }

        private void OnPhoneChanged(string value)
        {
            AppManager.SanitizedPhoneNumberInputField(value, _sm.SalespersonViewsChangePhoneNumber_InputField_Phone);
            Display();
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnSaveChangesClicked()
        {
            // Country.GetSupportedCountryByIndex reads the dropdown back by the same list position
            // that Enter used to set it.
            newPhoneNumber = new PhoneNumber(_sm.SalespersonViewsChangePhoneNumber_InputField_Phone.text, Country.GetSupportedCountryByIndex(_sm.SalespersonViewsChangePhoneNumber_Dropdown_Phone.value));

            _sm.AuthManager.User.UpdatePropertiesFromDb(new Dictionary<string, object>()
            {
                {"PhoneNumber", newPhoneNumber },
            }, OnUpdatedSuccess);
        }

        private void OnUpdatedSuccess()
        {
            AppManager.SetLoadingScreen(false);

            _sm.AuthManager.User.PhoneNumber = newPhoneNumber;

            _sm.Back();
        }
    }
}
