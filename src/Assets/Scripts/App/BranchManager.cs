/*
 * Adapts an abstract branch manager base to this app's state machine singleton and its auth
 * manager. Start caches the singleton before calling InitSession, and every override reads that
 * cached reference, mostly forwarding to the auth manager, the popups or state changes. The
 * logout-then-sign-in coroutine moves to a settings state matching the user, shows the loading
 * screen, waits, then asks that state to log out. Its completion callback either redeems the
 * invite token or signs in with it as a Firebase token.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections.Generic;
using Firebase.Auth;


namespace App
{
    public class BranchManager : BranchManagerBase
    {
        private AppStateMachine _sm;

        private void Start()
        {
            base.Start();
            // Assigned before InitSession so any override reached from it finds _sm already set.
            _sm = AppStateMachine.Instance;
            InitSession();
        }

        protected override IEnumerator LogOutAndCreateUserCor(string token)
        {
            // User type is checked first, so the admin role only decides between the two
            // salesperson settings states.
            if (_sm.AuthManager.User.UserType == User.UserTypes.Customer)
            {
                _sm.ChangeState(_sm.customerSettingsState);
            }
            else if (_sm.AuthManager.User.UserRole == User.UserRoles.Admin)
            {
                _sm.ChangeState(_sm.salespersonAdminSettingsState);
            }
            else
            {
                _sm.ChangeState(_sm.salespersonUserSettingsState);
            }

            // The state entered just above is read back as a CustomerSettingsState, because its
            // StartLogOut drives the rest of the flow.
            CustomerSettingsState state = (CustomerSettingsState)_sm.GetCurrentState();

            AppManager.SetLoadingScreen(true);

            yield return new WaitForSeconds(0.5f);

            state.StartLogOut(() =>
            {
                // With JWT enabled, the token is redeemed in a coroutine on this component and the
                // Firebase path is skipped.
                if (UseJwt)
                {
                    StartCoroutine(RedeemInviteTokenCor(token));
                    return;
                }

                // The token is stored in FirebaseToken before sign-in, so the base class can read
                // it later.
                FirebaseToken = token;
                CreateAndSignInWithToken(FirebaseToken);
            });
        }

        protected override void StartCoroutineOnStateMachine(IEnumerator routine)
        {
            // Routines run on the state machine's object, so their lifetime follows that object
            // rather than this component.
            _sm.StartCoroutine(routine);
        }

        protected override bool AutologinFinished => LoadingState.AutologinFinished;
        protected override User CurrentUser => _sm.AuthManager.User;
        protected override FirebaseUser CurrentFirebaseUser => _sm.AuthManager.FirebaseUser;

        protected override void SetRememberCredentials(bool remember)
        {
            _sm.AuthManager.RememberUserCredentials = remember;
        }

        protected override IEnumerator LoginAndRegisterWithToken(string token, Action<User> onComplete, Action<string> onError)
        {
            return _sm.AuthManager.LoginAndRegisterWithToken(token, onComplete, onError, true, true);
        }

        protected override IEnumerator LoginWithCustomToken(string token, Action<User> onComplete, Action<string> onError, bool showLoadingScreen)
        {
            return _sm.AuthManager.LoginWithCustomToken(token, onComplete, onError, showLoadingScreen);
        }

        protected override void CreateUserWithInvitation(Invitation inv, Action<User> onComplete, Action<string> onError, bool useCurrentUserId)
        {
            _sm.AuthManager.CreateUserWithInvitation(inv, onComplete, onError, useCurrentUserId);
        }

        protected override IEnumerator DeleteAccount(Action onComplete, Action<string> onError, bool showLoadingScreen)
        {
            return _sm.AuthManager.DeleteAccount(onComplete, onError, showLoadingScreen);
        }

        protected override void SignOutAuth()
        {
            _sm.AuthManager.SignOut();
        }

        protected override void ShowErrorPopup(string message)
        {
            _sm.Popup_ErrorMessagePopup.Display(message, 3f);
        }

        protected override void ShowSuccessPopup(string message)
        {
            _sm.Popup_SuccessMessagePopup.Display(message, 3f);
        }

        protected override void ResetHomeStates()
        {
            _sm.ResetHomeStates();
        }

        protected override void GoToHomeState(bool checkIfEmailIsVerified = true, bool checkIfPasswordWasSet = true)
        {
            _sm.GoToHomeState(checkIfEmailIsVerified, checkIfPasswordWasSet);
        }

        protected override void GoToLoggedOutHomeState()
        {
            // Unlike GoToHomeState, this switches straight to homeState with none of the
            // verification checks.
            _sm.ChangeState(_sm.homeState);
        }
    }
}
