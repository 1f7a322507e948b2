/*
 * Runs the settings screen. Enter shows the canvas and side menu, attaches handlers to the
 * settings and admin buttons, and hides the admins-panel button for regular users; Exit detaches
 * the handlers and restores that button. Most buttons just switch the state machine to another
 * state. Logout asks for confirmation, then removes the device's messaging registration and signs
 * out whether that removal succeeds or fails. _adminButtonShown records whether the layout is in
 * its default form, so the hide and the restore each happen only once.
 */
using App;
using UnityEngine.UI;
using UnityEngine;
using Aldalix.FiniteStateMachine;
using System.Collections;
using static UnityEngine.UI.Button;
using static App.AppManager;
using static App.User;

namespace Desktop
{
    public class DesktopSettingsState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Vertical distance in layout units that the movable buttons shift to fill or reopen the
        /// gap left by the admins-panel button.
        /// </summary>
        private float _buttonHeight = 67;
        /// <summary>
        /// True while the admins-panel button is visible and the movable buttons sit in their
        /// default positions.
        /// </summary>
        private bool _adminButtonShown = true;

        public DesktopSettingsState(DesktopStateMachine stateMachine) : base("DesktopSettingsState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.SideMenu.ShowMenu(true);

            _sm.SalespersonViewsSettings_Canvas.enabled = true;
            _sm.SalespersonViewsSettings_Button_ProfileInformation.onClick.AddListener(OnProfileInformationClick);
            _sm.SalespersonViewsSettings_Button_TermsOfUse.onClick.AddListener(OnTermsOfUseClick);
            _sm.SalespersonViewsSettings_Button_PrivacyPolicy.onClick.AddListener(OnPrivacyPolicyClick);
            _sm.SalespersonViewsSettings_Button_Logout.onClick.AddListener(OnLogoutClick);

            _sm.SalespersonViewsAdminSettings_Button_AdminsPanel.onClick.AddListener(OnAdminsPanelClick);
            _sm.SalespersonViewsAdminSettings_Button_Permissions.onClick.AddListener(OnPermissionClick);
            
            // Only regular users lose the admins-panel button. The flag check stops a second hide,
            // and a second 67-unit shift, if the button is already hidden.
            if (_sm.AuthManager.User.UserRole == UserRoles.Regular && _adminButtonShown)
                ShowAdminButton(false);

            AppManager.SetLoadingScreen(false);
        }

        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonViewsSettings_Canvas.enabled = false;
            _sm.SalespersonViewsSettings_Button_ProfileInformation.onClick.RemoveListener(OnProfileInformationClick);
            _sm.SalespersonViewsSettings_Button_TermsOfUse.onClick.RemoveListener(OnTermsOfUseClick);
            _sm.SalespersonViewsSettings_Button_PrivacyPolicy.onClick.RemoveListener(OnPrivacyPolicyClick);
            _sm.SalespersonViewsSettings_Button_Logout.onClick.RemoveListener(OnLogoutClick);

            _sm.SalespersonViewsAdminSettings_Button_AdminsPanel.onClick.RemoveListener(OnAdminsPanelClick);
            _sm.SalespersonViewsAdminSettings_Button_Permissions.onClick.RemoveListener(OnPermissionClick);

            // Restores the button and the layout on leaving, so the next Enter starts from the
            // default layout and checks the role again.
            if (!_adminButtonShown)
                ShowAdminButton(true);
        }

        private void OnAdminsPanelClick()
        {
            _sm.ChangeState(_sm.adminsPanelState);
        }

        private void OnProfileInformationClick()
        {
            _sm.ChangeState(_sm.salespersonProfileInformation);
        }

        private void OnPermissionClick()
        {
            _sm.ChangeState(_sm.permissionsState);
        }

        private void OnTermsOfUseClick()
        {
            _sm.ChangeState(_sm.salespersonTermsOfUsePanelState);
        }

        private void OnPrivacyPolicyClick()
        {
            _sm.ChangeState(_sm.salespersonPrivacyPolicyPanelState);
        }

        private void OnLogoutClick()
        {
            //throws error when in call -> return
            if (DesktopCallState.IsOnCall)
            {
                _sm.Popup_ErrorMessagePopup.Display("Can't execute action while you are on a call", 3f);
                return;
            }

            // Logout only begins from the popup's confirm callback, and it passes no post-logout
            // action.
            _sm.Popup_ConfirmationPopup_Title.Display(
                false,
                false,
                "Log out",
                "Cancel",
                "Are you sure that you want to log out?",
                () => StartLogOut()
                );
        }

        /// <summary>
        /// Public entry point for logout. The device is removed from cloud messaging first, and
        /// LogOut runs from the success callback or, after a warning, from the failure callback, so
        /// sign-out happens either way. onLogout is forwarded to both paths.
        /// </summary>
        public void StartLogOut(System.Action onLogout = null)
        {
            _sm.FirebaseCloudMessagingManager.RemoveDevice(() => LogOut(onLogout), (exception) => OnFailure(exception, onLogout));
        }

        private void LogOut(System.Action onLogout = null)
        {
            _sm.ResetHomeStates();    // flush states to avoid old data being shown
            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
            AppManager.SetLoadingScreen(false);
            // The optional action runs from a coroutine about 0.1 seconds later, after the switch
            // to the home state has been requested.
            if (onLogout != null)
            {
                _sm.StartCoroutine(HandleLogoutPostAction(onLogout));
            }
        }

        private IEnumerator HandleLogoutPostAction(System.Action onLogout)
        {
            yield return new WaitForSeconds(0.1f);
            onLogout?.Invoke();
        }

        private void OnFailure(string exception, System.Action onFailure = null)
        {
            Debug.LogWarning("[FCM] Failed to remove device token: " + exception);
            LogOut(onFailure);
        }

        /// <summary>
        /// Toggles the admins-panel button and moves the movable buttons to match: hiding the
        /// button moves them up, and showing it moves them back down.
        /// </summary>
        private void ShowAdminButton(bool show)
        {
            _sm.SalespersonViewsAdminSettings_Button_AdminsPanel.gameObject.SetActive(show);

            MoveButtons(!show);
            _adminButtonShown = show;
        }

        private void MoveButtons(bool up = false)
        {
            // For example, hiding passes up = true, so each button's anchored y rises by 67;
            // showing later subtracts 67, which returns the button to its start.
            float movement = up ? _buttonHeight : -_buttonHeight;
            foreach (RectTransform movable in _sm.SalespersonViewsSettings_Rect_MovableButtons)
            {
                Vector2 pos = movable.anchoredPosition;
                pos.y += movement;
                movable.anchoredPosition = pos;
            }
        }
    }
}
