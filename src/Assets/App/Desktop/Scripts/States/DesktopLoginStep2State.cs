/*
 * Email-and-password login screen. Enter hides the side menu, clears both fields, turns
 * remember-me on, resets password visibility and wires the buttons; Exit removes the same
 * listeners and hides the shared back button. Login runs AuthManager.Login as a coroutine started
 * on the state machine. Only on success is the remember-me choice stored and the home state
 * opened. Forgot-password passes the typed email on to forgotPasswordState.
 */
using UnityEngine;
using TMPro;
using Aldalix.FiniteStateMachine;
using UnityEngine.UI;
using App;

namespace Desktop {
    public class DesktopLoginStep2State : State
    {

        DesktopStateMachine sm;

        public DesktopLoginStep2State(DesktopStateMachine stateMachine) : base("DesktopLoginStep2State", stateMachine)
        {
            sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            sm.MainBackButton.gameObject.SetActive(true);
            sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);

            sm.SideMenu.ShowMenu(false);

            sm.loginStep2_Button_Login.onClick.AddListener(OnButtonLoginClicked);
            sm.loginStep2_Button_ForgotPassword.onClick.AddListener(OnButtonForgotPasswordClicked);
            sm.loginStep2_Button_LoginWithLink.onClick.AddListener(OnButtonLoginWithLinkClicked);

            sm.loginStep2_Canvas.enabled = true;

            sm.loginStep2_InputField_Email.text = "";
            sm.loginStep2_InputField_Password.text = "";
            sm.loginStep2_Toggle_RememberMe.isOn = true;

            // Resets show-password so a password revealed on an earlier visit starts hidden again.
            sm.loginStep2_InputFieldExtra_Password.ResetShowPassword();
        }

        public override void Exit() {
            base.Exit();

            sm.loginStep2_Canvas.enabled = false;
            sm.loginStep2_Button_Login.onClick.RemoveListener(OnButtonLoginClicked);
            sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);
            sm.loginStep2_Button_ForgotPassword.onClick.RemoveListener(OnButtonForgotPasswordClicked);
            sm.loginStep2_Button_LoginWithLink.onClick.RemoveListener(OnButtonLoginWithLinkClicked);

            sm.MainBackButton.gameObject.SetActive(false);
        }

        public override bool Validate()
        {
            return true;
        }

        void OnButtonLoginClicked() {
            // Both email and password are trimmed before sending, so leading or trailing spaces
            // typed in the password are dropped.
            sm.StartCoroutine(sm.AuthManager.Login(sm.loginStep2_InputField_Email.text.Trim(), sm.loginStep2_InputField_Password.text.Trim(), OnLoginSuccess));
        }

        void OnButtonForgotPasswordClicked() {
            // The trimmed email, which may be empty, is passed as the forgot-password state's
            // parameter.
            sm.ChangeState(sm.forgotPasswordState, sm.loginStep2_InputField_Email.text.Trim());
        }
        
        void OnButtonBackClicked()
        {
            // Unlike the link screen, back returns to the previous state instead of always going
            // home.
            sm.Back();
        }

        void OnButtonLoginWithLinkClicked() {
            sm.ChangeState(sm.loginStep2LinkState);
        }

        void OnLoginSuccess(User user) {
            // RememberUserCredentials is written only after a successful login, using the toggle's
            // value at that moment.
            sm.AuthManager.RememberUserCredentials = sm.loginStep2_Toggle_RememberMe.isOn;
            GoToHomeState();
        }

        void GoToHomeState() {
            sm.GoToHomeState(true, true);
        }
    }
}
