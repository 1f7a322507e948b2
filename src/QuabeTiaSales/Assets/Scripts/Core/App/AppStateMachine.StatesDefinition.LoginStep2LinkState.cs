/*
 * Runs the sign-in-by-link screen. Login trims the email and rejects a blank one with a popup;
 * otherwise it asks the Firebase functions manager for a login link, passing the remember-me
 * choice. On success it hides the loading screen and opens the check-email popup. The other
 * buttons switch to password login or back to home, and Exit force-hides that popup before hiding
 * the canvas.
 */
using System;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class LoginStep2LinkState : State
    {
        private AppStateMachine _sm = null;

        public LoginStep2LinkState(AppStateMachine stateMachine) : base("LoginStep2LinkState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            _sm.loginStep2Link_Button_Login.onClick.AddListener(OnButtonLoginClicked);
            _sm.loginStep2Link_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.loginStep2Link_Button_LoginWithPassword.onClick.AddListener(OnButtonLoginWithPasswordClicked);

            _sm.loginStep2Link_Canvas.enabled = true;
            _sm.loginStep2Link_InputField_Email.text = "";
            // Each entry starts with an empty email, remember-me on, and the scroll view at its
            // top (1 is the top in normalized vertical position).
            _sm.loginStep2Link_Toggle_RememberMe.isOn = true;
            _sm.loginStep2Link_ScrollRect_Content.verticalNormalizedPosition = 1;
        }

        public override void Exit()
        {
            base.Exit();
            _sm.CheckEmailPopup.ForceHide();
            _sm.loginStep2Link_Canvas.enabled = false;
            _sm.loginStep2Link_Button_Login.onClick.RemoveListener(OnButtonLoginClicked);
            _sm.loginStep2Link_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.loginStep2Link_Button_LoginWithPassword.onClick.RemoveListener(OnButtonLoginWithPasswordClicked);
        }

        public override bool Validate()
        {
            bool isValid = true;

            return isValid;
        }

        private void OnButtonLoginClicked()
        {
            var email = _sm.loginStep2Link_InputField_Email.text.Trim();
            var rememberMe = _sm.loginStep2Link_Toggle_RememberMe.isOn;

            if (string.IsNullOrWhiteSpace(email))
            {
                _sm.Popup_ErrorMessagePopup.Display("Please enter your email address to continue");
                return;
            }
            
            // No failure callback is passed, so this state reacts only to a successful request.
            FirebaseFunctionsManager.Instance.RequestDeepLinkLogin(email, rememberMe, OnSuccess, null);
        }
        
		private void OnButtonLoginWithPasswordClicked()
        {
	        _sm.ChangeState(_sm.loginStep2State);
        }

        private void OnButtonBackClicked()
        {
            _sm.ChangeState(_sm.homeState);
        }

        /// <summary>
        /// The userExists value is not read; the same popup opens whether or not the account
        /// exists.
        /// </summary>
        private void OnSuccess(bool userExists)
        {
            AppManager.SetLoadingScreen(false);
            
            _sm.CheckEmailPopup.Open();
        }
    }
}
