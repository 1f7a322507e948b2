/*
 * Shows the confirmation screen after invites are sent. Enter shows its canvas and subscribes the
 * single button, and Exit hides the canvas and removes that listener. Clicking the button switches
 * the state machine to the salesperson home state.
 */
using UnityEngine;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class SendInvitesGoToHomepage : State
    {
        #region Members
        protected AppStateMachine _sm;
        #endregion

        #region State Callbacks
        public SendInvitesGoToHomepage(AppStateMachine stateMachine) : base(nameof(SendInvitesGoToHomepage), stateMachine)
        {
            _sm = stateMachine;
        }

        #region Lifecycle
        public override void Enter()
        {
            base.Enter();

            _sm.SalespersonViewsInvitationsSentState_Canvas.enabled = true;

            _sm.SalespersonViewsInvitationsSentState_Button_GoToHomepage.onClick.AddListener(OnButtonGoToHomepageClicked);
        }

        /// <summary>
        /// Does nothing beyond the base update.
        /// </summary>
        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsInvitationsSentState_Canvas.enabled = false;

            // Mirrors the AddListener in Enter so repeated visits never stack duplicate click
            // handlers.
            _sm.SalespersonViewsInvitationsSentState_Button_GoToHomepage.onClick.RemoveListener(OnButtonGoToHomepageClicked);
        }
        #endregion
        #endregion

        #region Events
        #region Buttons
        private void OnButtonGoToHomepageClicked()
        {
            // The second argument, true, is passed through to ChangeState unchanged.
            _sm.ChangeState(_sm.salespersonHomeState, true);
        }
        #endregion

        #endregion

    }
}
