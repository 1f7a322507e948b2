/*
 * Registers a new salesperson admin account by email and password and creates a company for it.
 * The constructor adds one EventTrigger entry for pointer clicks to the agreement text, once.
 * Enter and Exit only attach and detach that entry's callback, along with the button handlers, so
 * link clicks are handled only while this state is active. Registering validates the form and
 * calls the auth manager with the new company's Id. The success callback saves the company and
 * then goes to the home state.
 */
using App;
using TMPro;
using UnityEngine;
using Aldalix.FiniteStateMachine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System;

public class SalespersonAdminRegisterState : State
{
    private AppStateMachine _sm;
    private Company _company;
    /// <summary>
    /// A shared entry, created once; only its callback list changes from visit to visit.
    /// </summary>
    private EventTrigger.Entry _entry = new EventTrigger.Entry();

    public SalespersonAdminRegisterState(AppStateMachine stateMachine) : base("SalespersonAdminRegisterState", stateMachine)
    {
        _sm = stateMachine;
        _entry.eventID = EventTriggerType.PointerClick;
        _sm.SalespersonRegister_Text_Agreement.GetComponent<EventTrigger>().triggers.Add(_entry);
    }

    public override void Enter()
    {
        base.Enter();

        _sm.SalespersonRegister_Canvas.enabled = true;
        _sm.SalespersonRegister_Button_Register.onClick.AddListener(OnButtonRegisterClicked);
        _sm.SalespersonRegister_Button_Back.onClick.AddListener(OnButtonBackClicked);

        _entry.callback.AddListener(OnLabelClicked);

        // Both password fields go back to hidden on each entry.
        _sm.SalespersonRegister_InputFieldExtra_Password.ResetShowPassword();
        _sm.SalespersonRegister_InputFieldExtra_PasswordConfirm.ResetShowPassword();

        // The scroll position is reset to value 1 on every entry.
        _sm.SalespersonRegister_Scrollbar.value = 1;
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonRegister_Canvas.enabled = false;
        _sm.SalespersonRegister_Button_Register.onClick.RemoveListener(OnButtonRegisterClicked);
        _sm.SalespersonRegister_Button_Back.onClick.RemoveListener(OnButtonBackClicked);

        _entry.callback.RemoveListener(OnLabelClicked);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Clear()
    {
        base.Clear();

        // The agreement toggle is unchecked, so consent has to be given again.
        _sm.SalespersonRegister_Toggle_Agreement.isOn = false;
    }

    private void OnButtonBackClicked()
    {
        ClearFields();
        _sm.Back();
    }

    private void OnLabelClicked(BaseEventData eventData)
    {
        // A result of -1 means the click did not hit a link, and nothing happens.
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(_sm.SalespersonRegister_Text_Agreement, ((PointerEventData)eventData).position, null);

        if (linkIndex != -1)
        {
            TMP_LinkInfo linkInfo = _sm.SalespersonRegister_Text_Agreement.textInfo.linkInfo[linkIndex];

            // Only the link id "T & C" opens the terms; any other link in the text opens the
            // privacy policy.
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

    private void OnButtonRegisterClicked()
    {
        // Checks run in the order email, password match, agreement, and only the first failure is
        // shown; for example, a bad email with mismatched passwords reports just the email.
        if (!EmailUtility.IsEmailValid(_sm.SalespersonRegister_InputField_Email.text))
        {
            string error = "Email entered is invalid";
            Debug.LogError(error);
            _sm.Popup_ErrorMessagePopup.Display(error);
        }
        else if (!_sm.SalespersonRegister_InputField_Password.text.Equals(_sm.SalespersonRegister_InputField_PasswordConfirm.text))
        {
            _sm.Popup_ErrorMessagePopup.Display("Password mismatch");
        }
        else if (!_sm.SalespersonRegister_Toggle_Agreement.isOn)
        {
            _sm.Popup_ErrorMessagePopup.Display("You must agree to the terms");
        }
        else
        {
            // The company exists locally first so its Id can be stored on the user at
            // registration. The company record itself is saved only after registration succeeds,
            // and the home state follows that save.
            _company = new Company();
            // The email is trimmed and lower-cased, while the password is passed exactly as typed.
            _sm.StartCoroutine(_sm.AuthManager.Register(
                _sm.SalespersonRegister_InputField_Email.text.Trim().ToLowerInvariant(),
                _sm.SalespersonRegister_InputField_Password.text,
                User.UserTypes.Salesperson,
                User.UserRoles.Admin,
                _company.Id,
                () =>
                {
                    _company.AddOrUpdateDb(() =>
                    {
                        _sm.GoToHomeState(true, true);
                    });
                }
            ));

            // The field texts were already read as arguments when Register was called, so clearing
            // them right away does not change the request.
            ClearFields();
        }
    }

    private void ClearFields()
    {
        _sm.SalespersonRegister_InputField_Email.text = "";
        _sm.SalespersonRegister_InputField_Password.text = "";
        _sm.SalespersonRegister_InputField_PasswordConfirm.text = "";
    }
}
