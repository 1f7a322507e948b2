/*
 * Salesperson permission settings screen, shown with the side menu. Its only actions are going
 * back to the previous state and opening call recording settings. Opening call recording settings
 * is refused while a call is in progress.
 */
using UnityEngine;
using TMPro;
using Aldalix.FiniteStateMachine;
using UnityEngine.UI;
using Vuplex.WebView;
using App;
using Newtonsoft.Json;
using Piglet;

namespace Desktop {
    public class DesktopPermissionsState : State
    {

        DesktopStateMachine sm;

        float _buttonHeight = 67;
        bool _adminButtonShown = true;

        public DesktopPermissionsState(DesktopStateMachine stateMachine) : base("DesktopPermissionsState", stateMachine)
        {
            sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            sm.SideMenu.ShowMenu(true);

            sm.SalespersonPermissionSettings_Canvas.enabled = true;
            sm.SalespersonPermissionSettings_Button_Back.onClick.AddListener(OnBackButtonClick);
            sm.SalespersonPermissionSettings_Button_CallRecording.onClick.AddListener(OnCallRecordingClick);

            // Enter hides the app-wide loading screen once this canvas is shown.
            AppManager.SetLoadingScreen(false);
        }

        public override void Exit() {
            base.Exit();
            sm.SalespersonPermissionSettings_Canvas.enabled = false;
            sm.SalespersonPermissionSettings_Button_Back.onClick.RemoveListener(OnBackButtonClick);
            sm.SalespersonPermissionSettings_Button_CallRecording.onClick.RemoveListener(OnCallRecordingClick);
        }

        void OnBackButtonClick() {
            sm.Back();
        }

        void OnCallRecordingClick() {
            // DesktopCallState.IsOnCall is a static flag read at click time. While it is true, the
            // state change is skipped and a 3-second error popup is shown.
            if (DesktopCallState.IsOnCall) { 
                sm.Popup_ErrorMessagePopup.Display("Can't execute action while you are on a call", 3f);
                return;
            }
            sm.ChangeState(sm.callRecordingSettingsState);
        }
    }
}
