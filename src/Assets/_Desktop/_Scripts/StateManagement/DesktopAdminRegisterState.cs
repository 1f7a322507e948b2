/*
 * Runs the admin sign-up screen: email, password, confirmation and an agreement checkbox whose
 * text holds links. A click trigger is added to the agreement text once in the constructor, and
 * Enter and Exit only attach and detach its handler. Registration checks the inputs in order,
 * creates a new company and registers an admin user linked to that company's ID. Only after
 * registration succeeds is the company record written, after which the app goes to the home state.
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
    public class DesktopAdminRegisterState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// New company created per registration attempt; its ID links the user before the record is
        /// stored.
        /// </summary>
        Company company;
        /// <summary>
        /// One trigger entry for the state's lifetime; its callback listener is added on Enter and
        /// removed on Exit so clicks are handled only while this screen is active.
        /// </summary>
        UnityEngine.EventSystems.EventTrigger.Entry entry = new UnityEngine.EventSystems.EventTrigger.Entry();
        public DesktopAdminRegisterState(DesktopStateMachine stateMachine) : base("DesktopAdminRegisterState", stateMachine) {
            _sm = stateMachine;

            entry.eventID = UnityEngine.EventSystems.EventTriggerType.PointerClick;
            _sm.SalespersonRegister_Text_Agreement.GetComponent<UnityEngine.EventSystems.EventTrigger>().triggers.Add(entry);
        }

        public override void Enter()
        {
            base.Enter();
            _sm.SalespersonRegister_Canvas.enabled = true;
            _sm.SideMenu.ShowMenu(false);
            _sm.MainBackButton.gameObject.SetActive(true);
            
            _sm.SalespersonRegister_Button_Register.onClick.AddListener(OnButtonRegisterClicked);
            _sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);
            // Added here and removed in Exit, so the handler is not stacked across visits.
            entry.callback.AddListener(OnLabelClicked);
            
            _sm.SalespersonRegister_InputFieldExtra_Password.ResetShowPassword();
            _sm.SalespersonRegister_InputFieldExtra_PasswordConfirm.ResetShowPassword();
        }

        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonRegister_Canvas.enabled = false;
            _sm.MainBackButton.gameObject.SetActive(false);
            _sm.SalespersonRegister_Button_Register.onClick.RemoveListener(OnButtonRegisterClicked);
            _sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);
            entry.callback.RemoveListener(OnLabelClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Clear()
        {
            // reset toggle when going back
            base.Clear();
            // Only the agreement toggle is reset here; the text fields are cleared by ClearFields.
            _sm.SalespersonRegister_Toggle_Agreement.isOn = false;
        }
        
        void OnButtonBackClicked()
        {
            _sm.ChangeState(_sm.homeState);
            // The fields are cleared after the state change, so going back leaves no entered
            // credentials.
            ClearFields();
        }

        void OnLabelClicked(UnityEngine.EventSystems.BaseEventData eventData)
        {
            // The pointer position is tested against the agreement text's links; -1 means no link
            // was hit.
            int linkIndex = TMP_TextUtilities.FindIntersectingLink(_sm.SalespersonRegister_Text_Agreement, (Vector3)((UnityEngine.EventSystems.PointerEventData)eventData).position, null);
            if (linkIndex != -1)
            {
                TMP_LinkInfo linkInfo = _sm.SalespersonRegister_Text_Agreement.textInfo.linkInfo[linkIndex];
                // Only the link ID "T & C" opens the terms; any other link opens the privacy
                // policy.
                if (linkInfo.GetLinkID() == "T & C")
                {
                    _sm.ChangeState(_sm.salespersonTermsOfUseState);
                }
                else
                {
                    _sm.ChangeState(_sm.salespersonPrivacyPolicyState);
                }
            }
        }

        void OnButtonRegisterClicked()
        {
            // The checks run in order: email, password match, then agreement. The first one that
            // fails shows its message and stops registration.
            if (!EmailUtility.IsEmailValid(_sm.SalespersonRegister_InputField_Email.text))
            {
                string error = "Email entered is invalid";
                Debug.LogError(error);
                _sm.Popup_ErrorMessagePopup.Display(error);
                return;
            }

            // The passwords are compared exactly, without trimming.
            if (!_sm.SalespersonRegister_InputField_Password.text.Equals(_sm.SalespersonRegister_InputField_PasswordConfirm.text))
            {
                _sm.Popup_ErrorMessagePopup.Display("Password mismatch");
                return;
            }

            if (!_sm.SalespersonRegister_Toggle_Agreement.isOn)
            {
                _sm.Popup_ErrorMessagePopup.Display("You must agree to the terms");
                return;
            }

            // The company is created before Register so its ID can be stored on the new user.
            company = new Company();
            // The email is trimmed and lowercased, but the password is passed unchanged.
            _sm.StartCoroutine(_sm.AuthManager.Register(_sm.SalespersonRegister_InputField_Email.text.Trim().ToLowerInvariant(), _sm.SalespersonRegister_InputField_Password.text,
                User.UserTypes.Salesperson, User.UserRoles.Admin, company.Id, () => 
                { 
                    // The company record is written only in Register's success callback, and the
                    // home state follows only when that write succeeds.
                    company.AddOrUpdateDb(new FirestoreCollection.OnAddedSuccess(
                        ()=> 
                        {
                            _sm.GoToHomeState(true, true);
                        })); 
                    
                }));
            // Clearing right away is safe for the request because the email and password strings
            // were already passed to Register.
            ClearFields();
        }

        private void ClearFields()
        {
            _sm.SalespersonRegister_InputField_Email.text = "";
            _sm.SalespersonRegister_InputField_Password.text = "";
            _sm.SalespersonRegister_InputField_PasswordConfirm.text = "";
        }
    }
}
