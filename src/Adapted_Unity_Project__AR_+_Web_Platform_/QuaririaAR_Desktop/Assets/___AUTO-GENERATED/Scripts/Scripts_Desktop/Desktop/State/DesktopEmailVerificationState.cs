/*
 * Runs the email-verification screen. On entry it hides the side menu, shows the verification
 * canvas and back button, wires three buttons, and sends a verification email straight away.
 * Resend and Proceed both start the auth manager's Reload coroutine on the state machine, then
 * either send again or read the verified flag. OnFail and OnLoginRequired are shared by both
 * reloads. Back and an expired session both clear remembered credentials, sign out and return to
 * the home state.
 */
using Firebase.Auth;
using App;
using UnityEngine;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopEmailVerificationState : State
    {
        /// <summary>
        /// Typed reference to the owning machine, through which the UI elements, the auth manager
        /// and coroutine hosting are reached.
        /// </summary>
        private DesktopStateMachine _sm;
        public DesktopEmailVerificationState(DesktopStateMachine stateMachine) : base("DesktopEmailVerificationState", stateMachine)
        {
            _sm = stateMachine;
        }
        public override void Enter()
        {
            base.Enter();

            // Button listeners added here are removed in Exit; UnityEvent.AddListener does not
            // skip duplicates, so without that pairing a re-entered state would run each handler
            // once per earlier visit.
            _sm.SideMenu.ShowMenu(false);

            _sm.MainBackButton.gameObject.SetActive(true);
            _sm.bothUserViewsEmailVerification_Canvas.enabled = true;
            _sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.bothUserViewsEmailVerification_Button_Resend.onClick.AddListener(OnButtonResendClicked);
            _sm.bothUserViewsEmailVerification_Button_Proceed.onClick.AddListener(OnButtonProceedClicked);

            // A verification email goes out every time the state is entered, not only when Resend
            // is pressed.
            SendEmailVerification();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.bothUserViewsEmailVerification_Canvas.enabled = false;
            _sm.MainBackButton.gameObject.SetActive(false);
            _sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.bothUserViewsEmailVerification_Button_Resend.onClick.RemoveListener(OnButtonResendClicked);
            _sm.bothUserViewsEmailVerification_Button_Proceed.onClick.RemoveListener(OnButtonProceedClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Turns off RememberUserCredentials before signing out, then goes home; OnLoginRequired
        /// repeats the same three steps.
        /// </summary>
        private void OnButtonBackClicked()
        {
            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
        }

        private void OnButtonResendClicked()
        {
            ResendEmailVerification();
        }

        private void OnButtonProceedClicked()
        {
            CheckIfEmailIsVerified();
        }

        /// <summary>
        /// Picks which send coroutine to run: if the Firebase user's email is null, empty or
        /// whitespace, it falls back to the app user's email and uses the email-setup variant; if
        /// that is empty too, it shows an error and stops. Only a success callback is passed, which
        /// shows a popup and hides the loading screen.
        /// </summary>
        private void SendEmailVerification()
        {
            if (string.IsNullOrWhiteSpace(_sm.AuthManager.FirebaseUser.Email))
            {
                if (string.IsNullOrEmpty(_sm.AuthManager.User.Email))
                {
                    _sm.Popup_ErrorMessagePopup.Display("This account does not have an email address in data base. Please log in again.", 3f);
                    AppManager.SetLoadingScreen(false);
                    return;
                }
                _sm.StartCoroutine(_sm.AuthManager.SendVerificationEmailWithEmailSetup(OnSendEmailVerificationSuccess, null, true));
            }
            else
            {
                _sm.StartCoroutine(_sm.AuthManager.SendVerificationEmail(OnSendEmailVerificationSuccess, null, true));
            }
        }

        /// <summary>
        /// Reloads the user first so the email and IsEmailVerified values are current, then rejects
        /// in order: no authenticated user, no email on either record, already verified. Only then
        /// does it call SendEmailVerification, which checks the email again to choose the
        /// coroutine.
        /// </summary>
        private void ResendEmailVerification()
        {
            _sm.StartCoroutine(_sm.AuthManager.Reload(() =>
            {
                var fbUser = _sm.AuthManager.FirebaseUser;
                if (fbUser is null)
                {
                    _sm.Popup_ErrorMessagePopup.Display("Could not find the authenticated user.", 3f);
                    AppManager.SetLoadingScreen(false);
                    return;
                }

                if (string.IsNullOrEmpty(fbUser.Email) && string.IsNullOrEmpty(_sm.AuthManager.User.Email))
                {
                    _sm.Popup_ErrorMessagePopup.Display("This account does not have an email address in data base. Please log in again.", 3f);
                    AppManager.SetLoadingScreen(false);
                    return;
                }

                if (fbUser.IsEmailVerified)
                {
                    _sm.Popup_ErrorMessagePopup.Display("Email already verified.", 3f);
                    AppManager.SetLoadingScreen(false);
                    return;
                }

                SendEmailVerification();
            }, OnFail, OnLoginRequired, true, true));
        }

        private void OnSendEmailVerificationSuccess()
        {
            _sm.Popup_SuccessMessagePopup.Display("Verification email has been sent", 3f);
            AppManager.SetLoadingScreen(false);
        }

        /// <summary>
        /// Proceed reloads the user before reading IsEmailVerified. The loading screen is hidden
        /// before branching, so it is cleared whether the user moves to home via
        /// GoToHomeState(false) or sees the reminder popup.
        /// </summary>
        private void CheckIfEmailIsVerified()
        {
            _sm.StartCoroutine(_sm.AuthManager.Reload(() =>
            {
                AppManager.SetLoadingScreen(false);
                if (_sm.AuthManager.FirebaseUser.IsEmailVerified)
                {
                    _sm.GoToHomeState(false);
                }
                else
                {
                    _sm.Popup_ErrorMessagePopup.Display("Please verify your email", 3f);
                }
            }, OnFail, OnLoginRequired, true, true));
        }

        /// <summary>
        /// The error text is ignored; a failed reload only hides the loading screen.
        /// </summary>
        private void OnFail(string error)
        {
            AppManager.SetLoadingScreen(false);
        }
        /// <summary>
        /// Used when Reload reports that login is needed: signs out, returns to the home state,
        /// then shows the session-expired popup.
        /// </summary>
        private void OnLoginRequired()
        {
            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);

            _sm.Popup_ErrorMessagePopup.Display("Your session has expired. Please log in again.", 3f);
            AppManager.SetLoadingScreen(false);
        }
    }
}
