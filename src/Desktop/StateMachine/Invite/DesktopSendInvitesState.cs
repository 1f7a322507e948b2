/*
 * Offers a choice to send invites or to skip. Send Invites moves to the email-list state and
 * passes the state machine's sendInvitesGoToHomepage value as a parameter. Skip goes straight to
 * the salesperson home state. Enter and Exit add and remove the two button handlers together with
 * the canvas.
 */
using Aldalix.FiniteStateMachine;
using Aldalix;
using App;
using UnityEngine.UI;
using UnityEngine;
using static UnityEngine.UI.Button;

namespace Desktop
{
    public class DesktopSendInvitesState : State
    {
        private DesktopStateMachine _sm;

        public DesktopSendInvitesState(DesktopStateMachine stateMachine) : base("DesktopSendInvitesState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.SalespersonViewsSendInvites_Canvas.enabled = true;
            _sm.SideMenu.ShowMenu(false);
            _sm.SalespersonViewsSendInvites_Button_SendInvites.onClick.AddListener(OnButtonSendInvitesClicked);
            _sm.SalespersonViewsSendInvites_Button_SkipForNow.onClick.AddListener(OnButtonSkipForNowClicked);
        }

        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonViewsSendInvites_Canvas.enabled = false;
            _sm.SalespersonViewsSendInvites_Button_SendInvites.onClick.RemoveListener(OnButtonSendInvitesClicked);
            _sm.SalespersonViewsSendInvites_Button_SkipForNow.onClick.RemoveListener(OnButtonSkipForNowClicked);
        }

        public override void Display()
        {
            base.Display();
            // The loading screen is cleared here rather than in Enter.
            AppManager.SetLoadingScreen(false);

        }

        public override bool Validate()
        {
            // Always valid, because this screen has no input to check.
            return true;
        }

        private void OnButtonSendInvitesClicked()
        {
            _sm.ChangeState(_sm.sendInvitesEmailListState, _sm.sendInvitesGoToHomepage);
        }
        private void OnButtonSkipForNowClicked()
        {
            _sm.ChangeState(_sm.salespersonHomeState);
        }
    }
}
