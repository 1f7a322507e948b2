/*
 * Reuses the shared change-email flow for customers by pointing the base state's widget fields at
 * the customer screen's canvas, input, buttons and scrollbar.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace App
{
    public class CustomerChangeEmail : ChangeEmailState
    {
        private AppStateMachine _sm;
        private string email;

        public CustomerChangeEmail(AppStateMachine stateMachine) : base("CustomerChangeEmail", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            // Assigned before base.Enter, so whatever the base Enter does with these fields acts
            // on the customer screen.
            canvas = _sm.CustomerViewsChangeEmail_Canvas;
            emailInputField = _sm.CustomerViewsChangeEmail_Input_Email;
            backButton = _sm.CustomerViewsChangeEmail_Button_Back;
            mainActionButton = _sm.CustomerViewsChangeEmail_Button_SaveChanges;
            Scrollbar = _sm.CustomerViewsChangeEmail_Scrollbar;
            base.Enter();
        }

        public override bool Validate()
        {
            return true;
        }
    }
}
