/*
 * Runs the email-and-password sign-in screen. Enter resets both fields, the remember-me toggle and
 * the password visibility, and scrolls to the top. Login starts the auth manager's login coroutine
 * with the field texts; on success it hides the loading screen, stores the remember-me choice and
 * asks the state machine for the home state. Forgot-password carries the typed email to its own
 * state, and the remaining buttons switch to link login or home.
 */
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class LoginStep2State : State
    {
        private AppStateMachine _sm = null;

        public LoginStep2State(AppStateMachine stateMachine) : base("LoginStep2State", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            _sm.loginStep2_Button_Login.onClick.AddListener(OnButtonLoginClicked);
            _sm.loginStep2_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.loginStep2_Button_ForgotPassword.onClick.AddListener(OnButtonForgotPasswordClicked);
            _sm.loginStep2_Button_LoginWithLink.onClick.AddListener(OnButtonLoginWithLinkClicked);
            
            _sm.loginStep2_Canvas.enabled = true;
            _sm.loginStep2_InputField_Email.text = "";
            _sm.loginStep2_InputField_Password.text = "";
            _sm.loginStep2_Toggle_RememberMe.isOn = true;
            _sm.loginStep2_InputFieldExtra_Password.ResetShowPassword();
            _sm.loginStep2_ScrollRect_Content.verticalNormalizedPosition = 1;
        }

        public override void Exit()
        {
            base.Exit();
            _sm.loginStep2_Canvas.enabled = false;
            _sm.loginStep2_Button_Login.onClick.RemoveListener(OnButtonLoginClicked);
            _sm.loginStep2_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.loginStep2_Button_ForgotPassword.onClick.RemoveListener(OnButtonForgotPasswordClicked);
            _sm.loginStep2_Button_LoginWithLink.onClick.RemoveListener(OnButtonLoginWithLinkClicked);
        }

        public override bool Validate()
        {
            bool isValid = true;

            return isValid;
        }

        private void OnButtonLoginClicked()
        {
           // The fields are passed as typed, with no trimming, and only a success callback is
           // supplied.
           _sm.StartCoroutine(_sm.AuthManager.Login(_sm.loginStep2_InputField_Email.text, _sm.loginStep2_InputField_Password.text, OnLoginSuccess));
        }
        
        private void OnButtonForgotPasswordClicked()
        {
            _sm.ChangeState(_sm.forgotPasswordState, _sm.loginStep2_InputField_Email.text);
        }
        
        private void OnButtonLoginWithLinkClicked()
        {
	        _sm.ChangeState(_sm.loginStep2LinkState);
        }

        private void OnButtonBackClicked()
        {
            _sm.ChangeState(_sm.homeState);
        }

        
        private void OnLoginSuccess(User user)
        {
            AppManager.SetLoadingScreen(false);
            // Remember-me is stored only after a successful login; LoadingState reads it at the
            // next start when deciding whether to try automatic sign-in.
            _sm.AuthManager.RememberUserCredentials = _sm.loginStep2_Toggle_RememberMe.isOn;
            GoToHomeState();
        }

        private void GoToHomeState()
        {
            // This is the same call with the same arguments as LoadingState's post-reload path, so
            // both sign-in routes end in one place.
            _sm.GoToHomeState(true, true);
        }
    }
}
