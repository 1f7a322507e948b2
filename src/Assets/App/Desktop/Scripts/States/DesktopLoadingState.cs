/*
 * Shows the loading canvas with the back button and side menu hidden, then starts Firebase
 * initialization. On success it switches to the home state and tries an automatic sign-in from a
 * remembered session. On failure it asks the machine to change to sm.loadingState.
 * AutologinFinished is a static flag other code can read: AutoLogin sets it false, and it becomes
 * true when no remembered user exists or when the reload completes.
 */
using UnityEngine;
using App;

namespace Desktop {
    public class DesktopLoadingState : Aldalix.FiniteStateMachine.State
    {
        DesktopStateMachine sm;
        /// <summary>
        /// Static, so there is one value shared by every instance.
        /// </summary>
        public static bool AutologinFinished = false;
        public DesktopLoadingState(DesktopStateMachine stateMachine) : base("DesktopLoadingState", stateMachine)
        {
            sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            sm.loadingState_Canvas.enabled = true;

            sm.MainBackButton.gameObject.SetActive(false);
            sm.SideMenu.ShowMenu(false);

            sm.AuthManager.InitializeFirebase(OnFirebaseInitSuccess, OnFirebaseInitFailure);

            // The Firestore persistent cache is cleared only when running in the Editor and the
            // machine's ClearFireStorePersistentCache flag is set.
            if (Application.installMode == ApplicationInstallMode.Editor && sm.ClearFireStorePersistentCache) {
                FirestoreCollection firestoreCollection = new FirestoreCollection();
                firestoreCollection.ClearPersistentCache();
            }
        }

        public override void Exit() {
            base.Exit();

            sm.loadingState_Canvas.enabled = false;
        }

        public override bool Validate()
        {
            return true;
        }

        private void OnFirebaseInitSuccess() {
            // The home state is entered before AutoLogin starts, so the home screen is already
            // showing while any reload runs.
            sm.ChangeState(sm.homeState);
            AutoLogin();
        }

        private void OnFirebaseInitFailure(string error) {
            sm.ChangeState(sm.loadingState);
        }

        private void AutoLogin() {
            AutologinFinished = false;

            // A reload is attempted only when remember-credentials is on and Firebase still has a
            // current user; otherwise autologin counts as finished at once.
            if (sm.AuthManager.RememberUserCredentials && sm.AuthManager.FirebaseAuth.CurrentUser != null) {
                sm.StartCoroutine(sm.AuthManager.Reload(OnComplete, null, OnLoginRequired, true));
            } else {
                AutologinFinished = true;
            }
        }

        void OnComplete() {
            AppManager.SetLoadingScreen(false);
            AutologinFinished = true;
            // The reload can end with no current user, in which case no further state change is
            // made here.
            if (sm.AuthManager.FirebaseAuth.CurrentUser != null) {
                GoToHomeState();
            }
        }

        void GoToHomeState() {
            sm.GoToHomeState(true, true);
        }

        void OnLoginRequired() {
            // Clearing RememberUserCredentials before signing out means a later AutoLogin will not
            // try this session again.
            sm.AuthManager.RememberUserCredentials = false;
            sm.AuthManager.SignOut();
            sm.ChangeState(sm.homeState);
            sm.Popup_ErrorMessagePopup.Display("Your session has expired. Please log in again.", 3);
            AppManager.SetLoadingScreen(false);
        }

    }
}
