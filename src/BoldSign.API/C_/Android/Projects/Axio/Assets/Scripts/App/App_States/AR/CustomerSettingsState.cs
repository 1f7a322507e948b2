/*
 * Drives the customer settings screen: Enter shows its canvas, wires every button and resets the
 * scrollbar, and Exit undoes the same wiring. Most buttons switch to another state, while
 * permissions and logout are refused whenever CallState reports an active call. Logout runs a
 * confirmation popup, then device token removal, then local sign-out and a switch to the home
 * state, with an optional callback run shortly afterwards. The canvas, button and scrollbar
 * getters are virtual, so a subclass can point the same logic at other UI.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Firebase.Auth;
using Aldalix.FiniteStateMachine;
using System;
using System.Collections;

namespace App
{    
    public class CustomerSettingsState : State
    {
        private AppStateMachine _sm;

        /// <summary>
        /// Each getter reads the state machine on every access, so Enter and Exit reach the same
        /// objects as long as those machine fields are unchanged between them.
        /// </summary>
        protected virtual Canvas SettingsCanvas => _sm.CustomerViewsSettings_Canvas;

        protected virtual Button Button_ProfileInformation => _sm.CustomerViewsSettings_Button_ProfileInformation;

        /// <summary>
        /// The permissions action is bound to the button the machine names CallRecording.
        /// </summary>
        protected virtual Button Button_Permissions => _sm.CustomerViewsSettings_Button_CallRecording;

        protected virtual Button Button_Notification => _sm.CustomerViewsSettings_Button_Notification;

        protected virtual Button Button_TermsOfUse => _sm.CustomerViewsSettings_Button_TermsOfUse;

        protected virtual Button Button_PrivacyPolicy => _sm.CustomerViewsSettings_Button_PrivacyPolicy;

        protected virtual Button Button_Logout => _sm.CustomerViewsSettings_Button_Logout;

        protected virtual Button Button_Back => _sm.CustomerViewsSettings_Button_Back;

        protected virtual Scrollbar Scrollbar => _sm.CustomerViewsSettings_Scrollbar;

        public CustomerSettingsState(AppStateMachine stateMachine, string name = "CustomerSettingsState") : base(name, stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            SettingsCanvas.enabled = true;
            Button_ProfileInformation.onClick.AddListener(OnProfileInformationClick);
            Button_Notification.onClick.AddListener(OnNotificationInformationClick);
            Button_TermsOfUse.onClick.AddListener(OnTermsOfUseClick);
            Button_PrivacyPolicy.onClick.AddListener(OnPrivacyPolicyClick);
            Button_Logout.onClick.AddListener(OnLogoutClick);
            Button_Back.onClick.AddListener(OnButtonBackClicked);
            Button_Permissions.onClick.AddListener(OnPermissionsClick);
            // Reset on every entry so a previous scroll position is not carried over.
            Scrollbar.value = 1;
        }

        public override void Exit()
        {
            base.Exit();
            SettingsCanvas.enabled = false;
            Button_ProfileInformation.onClick.RemoveListener(OnProfileInformationClick);
            Button_Notification.onClick.RemoveListener(OnNotificationInformationClick);
            Button_TermsOfUse.onClick.RemoveListener(OnTermsOfUseClick);
            Button_PrivacyPolicy.onClick.RemoveListener(OnPrivacyPolicyClick);
            Button_Logout.onClick.RemoveListener(OnLogoutClick);
            Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            Button_Permissions.onClick.RemoveListener(OnPermissionsClick);
        }

        protected virtual void OnProfileInformationClick()
        {
            _sm.ChangeState(_sm.customerProfileInformation);
        }

        protected virtual void OnNotificationInformationClick()
        {
            _sm.ChangeState(_sm.customerNotifications);
        }

        protected virtual void OnTermsOfUseClick()
        {
            _sm.ChangeState(_sm.customerTermsOfUse);
        }

        protected virtual void OnPrivacyPolicyClick()
        {
            _sm.ChangeState(_sm.customerPrivacyPolicy);
        }

        protected virtual void OnPermissionsClick()
        {
            // Changing permissions during a call is blocked with an error popup instead of a state
            // change.
            if (CallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while you are on a call");
                return;
            }

            _sm.ChangeState(_sm.permissionsSettingsState);
        }

        protected virtual void OnButtonBackClicked()
        {
            _sm.Back();
        }

        void OnLogoutClick()
        {
            if (CallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while you are on a call");
                return;
            }

            // Log out is the confirming button; Cancel has no callback and only dismisses the
            // popup.
            _sm.Popup_ConfirmationPopup_Title.Display(false, true, "Log out", "Cancel",
            "Are you sure that you want to log out?", () =>
            {
                StartLogOut();
            }, null, true);
        }

        /// <summary>
        /// Removing the device's messaging token comes first, and LogOut runs whether that removal
        /// succeeds or fails.
        /// </summary>
        public void StartLogOut(Action onLogout = null)
        {
            _sm.FirebaseCloudMessagingManager.RemoveDevice(() => LogOut(onLogout), exception => OnFailure(exception, onLogout));
        }

        void LogOut(Action onLogout = null)
        {
            // User data, home states and remembered credentials are cleared and the user signed
            // out before switching to home, so the home state enters with no signed-in user.
            _sm.ARManager.ClearUserData();

            _sm.ResetHomeStates();
            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();

            _sm.ChangeState(_sm.homeState);

            AppManager.SetLoadingScreen(false);

            if (onLogout != null)
            {
                // Started on the state machine because this state has already been left by the
                // ChangeState above.
                _sm.StartCoroutine(HandleLogoutPostAction(onLogout));
            }
        }

        private IEnumerator HandleLogoutPostAction(Action onLogout)
        {
            // Wait briefly so the home state has fully entered
            yield return new WaitForSeconds(0.1f);

            onLogout?.Invoke();
        }

        private void OnFailure(string exception, Action onFailure = null)
        {
            Debug.LogWarning("[FCM] Failed to remove device token: " + exception);

            // onFailure carries StartLogOut's onLogout callback through, so it still runs after
            // logout.
            LogOut(onFailure); // Proceed with logout anyway
        }
    }
}
