/*
 * Shows the loading canvas and starts Firebase initialisation; in the editor, when the state
 * machine's flag is set, it also clears the Firestore persistent cache. On success it changes to
 * the home state, then tries an automatic sign-in when remember-me is set and Firebase still holds
 * a current user. AutologinFinished stays false while that reload is pending and becomes true once
 * the reload completes or is skipped.
 */
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class LoadingState : State
    {
        /// <summary>
        /// Static, so every LoadingState instance shares it and other code can read it without a
        /// reference to this state.
        /// </summary>
        public static bool AutologinFinished = false;
    
        private AppStateMachine _sm = null;

        public LoadingState(AppStateMachine stateMachine) : base("LoadingState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            _sm.loadingState_Canvas.enabled = true;

            _sm.AuthManager.InitializeFirebase(OnFirebaseInitSuccess, OnFirebaseInitFailure);

            bool clearCache = (Application.installMode == ApplicationInstallMode.Editor && _sm.ClearFireStorePersistentCache);

            if (clearCache)
            {
	            var collection = new FirestoreCollection();
	            collection.ClearPersistentCache();
            }
        }

        public override void Exit()
        {
            base.Exit();
            _sm.loadingState_Canvas.enabled = false;
        }

        public override bool Validate()
        {
            bool isValid = true;

            return isValid;
        }

        private void OnFirebaseInitSuccess()
        {
            // Home is entered first, then AutoLogin runs; if a reload starts, OnComplete or
            // OnLoginRequired later acts from the home state.
            _sm.ChangeState(_sm.homeState);
            AutoLogin();
        }

        private void OnFirebaseInitFailure(string error)
        {
            _sm.ChangeState(_sm.loadingState);
        }

        private void AutoLogin()
        {
            LoadingState.AutologinFinished = false;
            
            var isRememberMeSet = _sm.AuthManager.RememberUserCredentials;
            var firebaseUser = _sm.AuthManager.FirebaseAuth.CurrentUser;
            // Both conditions must hold: for example, remember-me true with no cached CurrentUser
            // skips the reload and sets AutologinFinished to true straight away.
            var shouldTryAutoLogin = isRememberMeSet && firebaseUser != null;
            
            if (shouldTryAutoLogin)
            {
                _sm.StartCoroutine(_sm.AuthManager.Reload(OnComplete, null, OnLoginRequired));
                return;
            }
            
            LoadingState.AutologinFinished = true;
        }

        private void OnComplete()
        {
            AppManager.SetLoadingScreen(false);
            LoadingState.AutologinFinished = true;

            // The reload can finish without a signed-in user, and then the machine stays in the
            // home state entered earlier.
            if (_sm.AuthManager.FirebaseAuth.CurrentUser != null)
            {
	            GoToHomeState();
            }
        }

        private void GoToHomeState()
        {
	        _sm.GoToHomeState(true, true);
        }
        
        private void OnLoginRequired()
        {
	        _sm.AuthManager.SignOut();
	        _sm.ChangeState(_sm.homeState);
            _sm.Popup_ErrorMessagePopup.Display("Your session has expired. Please log in again.");
            
            AppManager.SetLoadingScreen(false);
        }
    }
}
