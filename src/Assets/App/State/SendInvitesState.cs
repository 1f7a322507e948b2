/*
 * Shows the screen that offers to send invites or skip them. Enter shows its canvas and subscribes
 * both buttons, and Exit hides the canvas and removes the same two listeners. Sending moves to the
 * email list state and also passes the confirmation state. Skipping goes straight to the
 * salesperson home state. Validate always returns true, and Display and Clear only call the base.
 */
using UnityEngine;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class SendInvitesState : State
    {
        #region Members
        protected AppStateMachine _sm;
        #endregion

        #region State Callbacks
        public SendInvitesState(AppStateMachine stateMachine) : base("SendInvitesState", stateMachine)
        {
            _sm = stateMachine;
        }

        #region Lifecycle
        public override void Enter()
        {
            base.Enter();

            _sm.SalespersonViewsSendInvites_Canvas.enabled = true;

            _sm.SalespersonViewsSendInvites_Button_SendInvites.onClick.AddListener(OnButtonSendInvitesClicked);
            _sm.SalespersonViewsSendInvites_Button_SkipForNow.onClick.AddListener(OnButtonSkipForNowClicked);
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsSendInvites_Canvas.enabled = false;

            _sm.SalespersonViewsSendInvites_Button_SendInvites.onClick.RemoveListener(OnButtonSendInvitesClicked);
            _sm.SalespersonViewsSendInvites_Button_SkipForNow.onClick.RemoveListener(OnButtonSkipForNowClicked);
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
        }
        #endregion
        #endregion

        #region Events
        #region Buttons
        private void OnButtonSendInvitesClicked()
        {
            // Moves to the email list state and passes the confirmation state as the second
            // argument to ChangeState.
            _sm.ChangeState(_sm.sendInvitesEmailListState, _sm.sendInvitesGoToHomepage);
        }

        private void OnButtonSkipForNowClicked()
        {
            // Skips the invite flow entirely and goes directly to the home state.
            _sm.ChangeState(_sm.salespersonHomeState);
        }
        #endregion

        #endregion

    }
}
