/*
 * Shows the landing screen on Enter and hides it on Exit. While the screen is active, the register
 * and login buttons hand control to other states through the shared state machine.
 */
using Aldalix.FiniteStateMachine;

namespace App
{
    public class HomeState : State
    {
        private AppStateMachine _sm = null;

        public HomeState(AppStateMachine stateMachine) : base("HomeState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            _sm.homeState_Canvas.enabled = true;
            // Listeners are added on every Enter and removed in Exit with the same method group,
            // so entering the state again does not stack duplicate handlers.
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
            bool isValid = true;

            return isValid;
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
