/*
 * Reuses the shared change-password flow for customers. Enter points the base state's canvas,
 * buttons, three password inputs, their matching extra widgets and the scrollbar at the customer
 * screen, then hands over to the base Enter. The other overrides, except Validate, forward to the
 * base unchanged, so checking and saving passwords come from the base state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace App
{
    public class CustomerChangePassword : ChangePasswordState
    {
        private AppStateMachine _sm;

        public CustomerChangePassword(AppStateMachine stateMachine) : base("CustomerChangePassword", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            canvas = _sm.CustomerViewsChangePassword_Canvas;
            backButton = _sm.CustomerViewsChangePassword_Button_Back;
            mainActionButton = _sm.CustomerViewsChangePassword_Button_SaveChanges;

            currentPasswordInputField = _sm.CustomerViewsChangePassword_Input_CurrentPassword;
            newPasswordInputField = _sm.CustomerViewsChangePassword_Input_NewPassword;
            confirmNewPasswordInputField = _sm.CustomerViewsChangePassword_Input_ConfirmPassword;

            currentPasswordInputFieldExtra = _sm.CustomerViewsChangePassword_InputFieldExtra_CurrentPassword;
            newPasswordInputFieldExtra = _sm.CustomerViewsChangePassword_InputFieldExtra_NewPassword;
            confirmNewPasswordInputFieldExtra = _sm.CustomerViewsChangePassword_InputFieldExtra_ConfirmPassword;

            Scrollbar = _sm.CustomerViewsChangePassword_Scrollbar;

            // Runs last, so every field above is set before the base Enter runs.
            base.Enter();
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();
        }

        public override bool Validate()
        {
            // Returns true here instead of deferring to the base Validate.
            return true;
        }

        public override void Display()
        {
            base.Display();
        }

        public override void Clear()
        {
            base.Clear();

        }
    }
}
