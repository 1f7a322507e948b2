/*
 * Handles passwordless sign-in. The user enters an email, a deep-link login request is sent
 * through FirebaseFunctionsManager, and on success a check-email popup opens. Enter adds the
 * listeners and Exit removes the same ones, so handlers don't pile up across visits. Exit also
 * force-hides that popup. Other buttons lead to the home state or to the password login state.
 */
using UnityEngine;
using TMPro;
using Aldalix.FiniteStateMachine;
using UnityEngine.UI;
using App;
using System;

namespace Desktop {
    public class DesktopLoginStep2LinkState : State
    {
        DesktopStateMachine sm;

        public DesktopLoginStep2LinkState(DesktopStateMachine stateMachine) : base("DesktopLoginStep2LinkState", stateMachine)
        {
            sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            sm.MainBackButton.gameObject.SetActive(true);
            // MainBackButton is shared with other states, which is why its listener is removed in
            // Exit.
            sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);

            sm.loginStep2Link_Button_Login.onClick.AddListener(OnButtonLoginClicked);
            sm.loginStep2Link_Button_LoginWithPassword.onClick.AddListener(OnButtonLoginWithPasswordClicked);

            sm.loginStep2Link_Canvas.enabled = true;

            sm.loginStep2Link_InputField_Email.text = "";
            // Each entry clears the email and turns remember-me back on.
            sm.loginStep2Link_Toggle_RememberMe.isOn = true;
        }

        public override void Exit() {
            base.Exit();

            // Keeps the popup opened by OnSuccess from staying over whatever state comes next.
            sm.CheckEmailPopup.ForceHide();

            sm.loginStep2Link_Canvas.enabled = false;
            sm.loginStep2Link_Button_Login.onClick.RemoveListener(OnButtonLoginClicked);
            sm.loginStep2Link_Button_LoginWithPassword.onClick.RemoveListener(OnButtonLoginWithPasswordClicked);

            sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);
            sm.MainBackButton.gameObject.SetActive(false);
        }

        public override bool Validate()
        {
            return true;
        }

        void OnButtonLoginClicked() {
            string email = sm.loginStep2Link_InputField_Email.text.Trim();
            bool rememberMe = sm.loginStep2Link_Toggle_RememberMe.isOn;

            // The email is checked after Trim, so a blank or spaces-only entry shows an error and
            // sends no request.
            if (String.IsNullOrWhiteSpace(email)) {
                sm.Popup_ErrorMessagePopup.Display("Please enter your email address to continue", 3);
                return;
            }


            // Only a success callback is passed; the remember-me choice travels with the request
            // rather than being stored here.
            FirebaseFunctionsManager.Instance.RequestDeepLinkLogin(email, rememberMe, OnSuccess);
        }

        void OnButtonLoginWithPasswordClicked() {
            sm.ChangeState(sm.loginStep2State);
        }

        void OnButtonBackClicked()
        {
            // Back goes straight to homeState, not to the previous state through sm.Back().
            sm.ChangeState(sm.homeState);
        }

        /// <summary>
        /// userExists is not used; the popup opens whatever its value.
        /// </summary>
        void OnSuccess(bool userExists) {
            AppManager.SetLoadingScreen(false);
            
            sm.CheckEmailPopup.Open();
        }

    }
}
