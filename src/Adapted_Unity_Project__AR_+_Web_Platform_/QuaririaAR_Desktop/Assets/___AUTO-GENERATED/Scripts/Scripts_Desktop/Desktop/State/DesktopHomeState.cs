/*
 * Shows the start screen with Register and Login buttons and hides the side menu. A logout info
 * panel appears only when the first state parameter is true. Button listeners added on Enter are
 * removed on Exit, so repeated visits do not stack handlers. Register leads to the salesperson
 * admin register state, Login to the login step 2 link state.
 */
using Desktop;
using Firebase.Auth;
using UnityEngine;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopHomeState : State
    {
        private DesktopStateMachine _sm;
        public DesktopHomeState(DesktopStateMachine stateMachine) : base("DesktopHomeState", stateMachine)
        {
            _sm = stateMachine;
        }
        public override void Enter()
        {
            base.Enter();
            // With no parameters this is false. For example, ChangeState(homeState) from the
            // email-verification state hides the panel. A non-bool first parameter would throw on
            // the cast, since Validate accepts anything.
            bool showLogoutInfo = parameters.Length > 0 && (bool)parameters[0];
            _sm.homeState_Logout_InfoPanel.SetActive(showLogoutInfo);
            _sm.SideMenu.ShowMenu(false);
            _sm.homeState_Canvas.enabled = true;
            _sm.homeState_Button_Register.onClick.AddListener(OnButtonRegisterClicked);
            _sm.homeState_Button_Login.onClick.AddListener(OnButtonLoginClicked);
        }
        public override void Exit()
        {
            base.Exit();
            _sm.homeState_Canvas.enabled = false;
            _sm.homeState_Button_Register.onClick.RemoveListener(OnButtonRegisterClicked);
            _sm.homeState_Button_Login.onClick.RemoveListener(OnButtonLoginClicked);
        }
        public override bool Validate()
        {
            return true;
        }
        private void OnButtonRegisterClicked()
        {
            _sm.ChangeState(_sm.salespersonAdminRegisterState);
        }
        private void OnButtonLoginClicked()
        {
            _sm.ChangeState(_sm.loginStep2LinkState);
        }
    }
}
