/*
 * Confirmation screen shown after invitations are sent: it hides the loading screen and side menu,
 * shows its canvas, and offers one button that goes to the home state. Exit hides the canvas and
 * removes the listener added in Enter.
 */
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class SendInvitesGoToHomepageDesktop : Aldalix.FiniteStateMachine.State
    {
        protected DesktopStateMachine _sm;

        public SendInvitesGoToHomepageDesktop(DesktopStateMachine stateMachine) : base("SendInvitesGoToHomepageDesktop", stateMachine)
        {
            this._sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            App.AppManager.SetLoadingScreen(false);

            // The side menu is hidden while this screen is up.
            _sm.SideMenu.ShowMenu(false);
            _sm.SalespersonViewsInvitationsSentState_Canvas.enabled = true;
            _sm.SalespersonViewsInvitationsSentState_Button_GoToHomepage.onClick.AddListener(
                OnButtonGoToHomepageClicked);
        }

        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonViewsInvitationsSentState_Canvas.enabled = false;
            _sm.SalespersonViewsInvitationsSentState_Button_GoToHomepage.onClick.RemoveListener(
                OnButtonGoToHomepageClicked);
        }

        private void OnButtonGoToHomepageClicked()
        {
            // Goes to the home state with true as its parameter.
            _sm.ChangeState(_sm.salespersonHomeState, true);
        }
    }
}
