/*
 * Reuses the personal-information flow for an admin, adding a required company name field. Enter
 * points the inherited widget fields at the salesperson registration controls, then runs the base
 * entry. Validation adds a check for a blank company name before the base checks. After the base
 * user update, the company record is fetched, renamed and saved, and only then does the flow move
 * on to sending invites.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using System;
using App;
using Aldalix.FiniteStateMachine;

/// <summary>
/// Handles all screen and data logic
/// </summary>

namespace Desktop
{
    public class DesktopAdminPersonalInformationState : DesktopPersonalInformationState
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Company name field, cleared on each Enter and written to the company record in
        /// UpdateUserInfo.
        /// </summary>
        protected TMP_InputField companyInputField;
        public DesktopAdminPersonalInformationState(DesktopStateMachine stateMachine) : base("DesktopAdminPersonalInformationState", stateMachine) {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            // The inherited control fields are set before base.Enter runs.
            canvas = _sm.SalespersonRegisterInformation_Canvas;
            firstNameInputField = _sm.SalespersonRegisterInformation_InputField_Firstname;
            lastNameInputField = _sm.SalespersonRegisterInformation_InputField_Lastname;
            phoneInputField = _sm.SalespersonRegisterInformation_InputField_Phone;
            phoneCountryCodeDropdown = _sm.SalespersonRegisterInformation_Dropdown_CountryCode;
            backButton = _sm.MainBackButton;
            mainActionButton = _sm.SalespersonRegisterInformation_Button_Continue;
            _sm.SideMenu.ShowMenu(false);
            
            base.Enter();
            companyInputField = _sm.SalespersonRegisterInformation_InputField_CompanyName;
            // Cleared on every entry, so an earlier name never carries over.
            companyInputField.text = "";
        }

        public override void Exit()
        {
            base.Exit();
            _sm.MainBackButton.gameObject.SetActive(false);
        }

        public override bool Validate()
        {
            return true;
        }

        protected override bool CanUpdatePersonalInformation()
        {
            // A name that is empty after trimming, such as "   ", is rejected before the base
            // checks run.
            if(companyInputField.text.Trim().Equals(""))
            {
                _sm.Popup_ErrorMessagePopup.Display("Fill in your profile information");
                return false;
            }
            return base.CanUpdatePersonalInformation();
        }

        protected override void UpdateUserInfo()
        {
            base.UpdateUserInfo();
            Company company = new Company(_sm.AuthManager.User.CompanyId);
            // The fetch callback has no null or error branch.
            _sm.StartCoroutine(company.GetWithTask<Company>((foundCompany) => 
            {
                AppManager.SetLoadingScreen(false);
                // The untrimmed text is stored, even though the check above trims it.
                foundCompany.Name = companyInputField.text;
                // GoToNextState runs only when this write succeeds.
                foundCompany.AddOrUpdateDb(new FirestoreCollection.OnAddedSuccess(GoToNextState));
            }));
        }

        protected override void GoToNextState()
        {
            base.GoToNextState();
            // The switch to the invite screen happens after the base class finishes its own
            // transition step.
            _sm.ChangeState(_sm.sendInvitesState);
        }
    }
}
