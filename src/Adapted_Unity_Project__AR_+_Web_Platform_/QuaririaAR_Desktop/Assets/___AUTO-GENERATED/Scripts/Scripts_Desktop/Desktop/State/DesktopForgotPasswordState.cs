/*
 * Shows the password reset screen, fills it with an email passed as the first state parameter, and
 * asks FirebaseFunctionsManager to send a reset link to the trimmed address. Enter wires the reset
 * and shared back buttons and hides the side menu; Exit unwires them and hides the back button
 * again. Success and failure end the same way, so the screen never reveals whether an account
 * exists for the address.
 */
using Desktop;
using App;
using Firebase.Auth;
using System;
using UnityEngine;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopForgotPasswordState : State
    {
        private DesktopStateMachine _sm;

        public DesktopForgotPasswordState(DesktopStateMachine stateMachine) : base("DesktopForgotPasswordState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Relies on Validate's check that a first parameter exists and is a string.
            _sm.forgotPassword_InputField_Email.text = parameters[0].ToString();

            _sm.forgotPassword_Canvas.enabled = true;

            _sm.MainBackButton.gameObject.SetActive(true);
            _sm.SideMenu.ShowMenu(false);

            _sm.forgotPassword_Button_ResetPassword.onClick.AddListener(OnButtonResetClicked);
            _sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);
        }

        public override void Exit()
        {
            base.Exit();

            _sm.forgotPassword_Canvas.enabled = false;

            _sm.forgotPassword_Button_ResetPassword.onClick.RemoveListener(OnButtonResetClicked);
            _sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);

            _sm.MainBackButton.gameObject.SetActive(false);
        }

        public override bool Validate()
        {
            // Requires at least one parameter whose first entry is a non-null string; any further
            // parameters are ignored.
            if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
            {
                return false;
            }
            return true;
        }

        private void OnButtonResetClicked()
        {
            string email = _sm.forgotPassword_InputField_Email.text.Trim();
            
            // A blank address shows an error and stops before any request is sent.
            if (string.IsNullOrWhiteSpace(email))
            {
                _sm.Popup_ErrorMessagePopup.Display("Please enter your email address to reset your password.", 3);
                return;
            }
            FirebaseFunctionsManager.Instance.SendPasswordResetLink(email, OnPasswordResetSuccess, OnPasswordResetFailure, true);
        }

        /// <summary>
        /// userFound is not used; the message is the same either way.
        /// </summary>
        private void OnPasswordResetSuccess(bool userFound)
        {
            AppManager.SetLoadingScreen(false);
            _sm.Popup_SuccessMessagePopup.Display("If an QuaririaAR account exists for this email, we've sent a reset link.", 3);
            _sm.Back();
        }
        /// <summary>
        /// Mirrors the success reply, including going back, and does not show the error text.
        /// </summary>
        private void OnPasswordResetFailure(string error)
        {
            AppManager.SetLoadingScreen(false);
            _sm.Popup_SuccessMessagePopup.Display("If an QuaririaAR account exists for this email, we've sent a reset link.", 3);
            _sm.Back();
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }
    }
}
