/*
 * Handles the email verification screen. Entering it sends a verification email at once. Resend
 * refreshes the signed-in user and checks it before sending another, and Proceed refreshes the
 * user and moves to the home state only when the email is marked verified. Each path ends by
 * hiding the loading screen, and a session that needs a new login signs the user out and returns
 * to the home state with a message.
 */
using Firebase.Auth;
using TMPro;
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class EmailVerificationState : Aldalix.FiniteStateMachine.State
    {
        protected AppStateMachine _sm;

        public EmailVerificationState(AppStateMachine stateMachine) : base("EmailVerificationState", stateMachine)
        {
            _sm = stateMachine;
        }

        /// <summary>
        /// Listeners added here are removed in Exit. The first email goes out on entry, without any
        /// button press.
        /// </summary>
        public override void Enter()
        {
            base.Enter();

            AppManager.SetLoadingScreen(false);

            _sm.bothUserViewsEmailVerification_Canvas.enabled = true;
            _sm.bothUserViewsEmailVerification_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.bothUserViewsEmailVerification_Button_Resend.onClick.AddListener(OnButtonResendClicked);
            _sm.bothUserViewsEmailVerification_Button_Proceed.onClick.AddListener(OnButtonProceedClicked);

            SendEmailVerification();
        }

        public override void Exit()
        {
            base.Exit();
            _sm.bothUserViewsEmailVerification_Canvas.enabled = false;
            _sm.bothUserViewsEmailVerification_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.bothUserViewsEmailVerification_Button_Resend.onClick.RemoveListener(OnButtonResendClicked);
            _sm.bothUserViewsEmailVerification_Button_Proceed.onClick.RemoveListener(OnButtonProceedClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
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
        /// Prefers the email on the Firebase user. When that is blank it falls back to the app's
        /// stored user record and calls SendVerificationEmailWithEmailSetup instead, showing an
        /// error if both are empty. Both send calls report success through
        /// OnSendEmailVerificationSuccess.
        /// </summary>
        private void SendEmailVerification()
        {
            bool emailEmpty = string.IsNullOrWhiteSpace(_sm.AuthManager.FirebaseUser.Email);

            if (emailEmpty)
            {
                bool dbEmpty = string.IsNullOrEmpty(_sm.AuthManager.User.Email);

                if (dbEmpty)
                {
                    _sm.Popup_ErrorMessagePopup.Display("This account does not have an email address in data base. Please log in again.", 3f);
                    AppManager.SetLoadingScreen(false);
                }
                else
                {
                    _sm.StartCoroutine(_sm.AuthManager.SendVerificationEmailWithEmailSetup(OnSendEmailVerificationSuccess, null, true));
                }
            }
            else
            {
                _sm.StartCoroutine(_sm.AuthManager.SendVerificationEmail(OnSendEmailVerificationSuccess, null, true));
            }
        }

        /// <summary>
        /// Reloads the user first, so the checks below read the refreshed user. It stops with a
        /// message when the user is missing, has no email in either place, or is already verified;
        /// otherwise it goes through SendEmailVerification, which chooses the email source again.
        /// </summary>
        private void ResendEmailVerification()
        {
            _sm.StartCoroutine(_sm.AuthManager.Reload(() =>
                                                      {
                                                          var user = _sm.AuthManager.FirebaseUser;

                                                          if (user == null)
                                                          {
                                                              _sm.Popup_ErrorMessagePopup.Display("Could not find the authenticated user.", 3f);
                                                              AppManager.SetLoadingScreen(false);
                                                              return;
                                                          }

                                                          if (string.IsNullOrEmpty(user.Email) && string.IsNullOrEmpty(_sm.AuthManager.User.Email))
                                                          {
                                                              _sm.Popup_ErrorMessagePopup.Display("This account does not have an email address in data base. Please log in again.", 3f);
                                                              AppManager.SetLoadingScreen(false);
                                                              return;
                                                          }

                                                          if (user.IsEmailVerified)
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
        /// Reload refreshes the user before IsEmailVerified is read, so a verification completed
        /// since this state was entered is seen when Proceed is pressed. An unverified user gets a
        /// prompt and stays on this screen.
        /// </summary>
        private void CheckIfEmailIsVerified()
        {
            _sm.StartCoroutine(_sm.AuthManager.Reload(() =>
                                                      {
                                                          AppManager.SetLoadingScreen(false);
                                                          if (!_sm.AuthManager.FirebaseUser.IsEmailVerified)
                                                          {
                                                              _sm.Popup_ErrorMessagePopup.Display("Please verify your email", 3f);
                                                              return;
                                                          }

                                                          _sm.GoToHomeState(false, true);
                                                      }, OnFail, OnLoginRequired, true, true));
        }

        /// <summary>
        /// The error text is not shown. A failure only clears the loading screen, leaving the
        /// buttons usable again.
        /// </summary>
        private void OnFail(string error)
        {
            AppManager.SetLoadingScreen(false);
        }

        /// <summary>
        /// Used by both reloads when the session needs a new login. It signs out, switches to
        /// homeState, then shows the expiry message and clears the loading screen.
        /// </summary>
        private void OnLoginRequired()
        {
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
            _sm.Popup_ErrorMessagePopup.Display("Your session has expired. Please log in again.", 3f);
            AppManager.SetLoadingScreen(false);
        }
    }
}
