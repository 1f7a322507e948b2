/*
 * Shows a restricted-customer notice within the desktop state machine and handles leaving it.
 * Enter hides the side menu, shows the main back button and the notice canvas, and wires both back
 * buttons to one handler. Exit unhooks that handler and hides the same elements, so Enter and Exit
 * must stay paired or listeners pile up. Going back returns to company selection if that came
 * before; otherwise it signs out with credentials not remembered and goes home.
 */
using App;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
	public class DesktopCustomerRestrictionNotificationState: State
	{
        private DesktopStateMachine _sm;

		public DesktopCustomerRestrictionNotificationState(DesktopStateMachine stateMachine): base("DesktopCustomerRestrictionNotificationState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
		{
			base.Enter();
            _sm.SideMenu.ShowMenu(false);
            _sm.MainBackButton.gameObject.SetActive(true);
            _sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.CustomerRestrictionNotificationState_Button_BackToLogin.onClick.AddListener(OnButtonBackClicked);

            _sm.CustomerRestrictionNotificationState_Canvas.enabled = true;
        }

        public override void Exit()
        {
            base.Exit();
            _sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.CustomerRestrictionNotificationState_Button_BackToLogin.onClick.RemoveListener(OnButtonBackClicked);
            _sm.MainBackButton.gameObject.SetActive(false);
            _sm.CustomerRestrictionNotificationState_Canvas.enabled = false;
        }

        public override bool Validate()
        {
            // Accepts entry with no conditions.
            return true;
		}

        public override void Display()
        {
            base.Display();
            // Clears the loading screen once the notice is displayed.
            AppManager.SetLoadingScreen(false);
        }

        void OnButtonBackClicked()
        {
            if (_sm.GetPreviousState() == _sm.selectCompanyState)
            {
                _sm.Back();
                return;
            }

            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
        }
        

	}
}
