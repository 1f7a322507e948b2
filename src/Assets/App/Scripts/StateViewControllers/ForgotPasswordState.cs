/*
 * Runs the forgot-password screen as a state of AppStateMachine. Validate requires a string first
 * parameter, which Enter puts in the email field before it shows the canvas and wires the two
 * buttons; Exit hides the canvas and unwires them. The reset button trims the email, rejects blank
 * input with an error popup, and otherwise requests a reset link. Both result callbacks clear the
 * loading screen, show one neutral message and go back.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ForgotPasswordState : Aldalix.FiniteStateMachine.State
    {
        private AppStateMachine _sm;

        public ForgotPasswordState(AppStateMachine stateMachine) : base("ForgotPasswordState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Relies on Validate having confirmed parameters[0] is a non-null string.
            _sm.forgotPassword_InputField_Email.text = parameters[0].ToString();

            _sm.forgotPassword_Canvas.enabled = true;
            _sm.forgotPassword_Button_ResetPassword.onClick.AddListener(OnButtonResetClicked);
            _sm.forgotPassword_Button_Back.onClick.AddListener(OnButtonBackClicked);
            // Resets the scroll position each time the screen opens.
            _sm.forgotPassword_Scrollbar.value = 1f;
        }

        public override void Exit()
        {
            base.Exit();

            _sm.forgotPassword_Canvas.enabled = false;
            // Removing the same handlers added in Enter keeps listeners from stacking up across
            // repeated visits.
            _sm.forgotPassword_Button_ResetPassword.onClick.RemoveListener(OnButtonResetClicked);
            _sm.forgotPassword_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        }

        public override bool Validate()
        {
            if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
            {
                return false;
            }

            return true;
        }

        private void OnButtonResetClicked()
        {
            string email = _sm.forgotPassword_InputField_Email.text.Trim();

            if (string.IsNullOrWhiteSpace(email))
            {
                _sm.Popup_ErrorMessagePopup.Display("Please enter your email address to reset your password.", 3f);
                return;
            }

            FirebaseFunctionsManager.Instance.SendPasswordResetLink(email, OnPasswordResetSuccess, OnPasswordResetFailure, true);
        }

        private void OnPasswordResetSuccess(bool userFound)
        {
            AppManager.SetLoadingScreen(false);
            _sm.Popup_SuccessMessagePopup.Display("If an AxioAR account exists for this email, we've sent a reset link.", 3f);
            _sm.Back();
        }

        private void OnPasswordResetFailure(string error)
        {
            AppManager.SetLoadingScreen(false);
            // Shows the same message as success, so the user sees one outcome either way.
            _sm.Popup_SuccessMessagePopup.Display("If an AxioAR account exists for this email, we've sent a reset link.", 3f);
            _sm.Back();
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }
    }
}
