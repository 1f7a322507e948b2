/*
 * Shows a notification screen giving a contact email, with the side menu hidden and the main back
 * button as the only navigation. Enter calls Display right away when the signed-in user has no
 * associated id; otherwise it fetches that associated user asynchronously and calls Display once
 * the lookup finishes. Display turns off the loading screen and fills in the email. Exit unhooks
 * the back button and hides the canvas. Back returns to company selection or signs out to home.
 */
using App;
using Firebase.Firestore;
using Piglet;
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopArchivedNotificationState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Associated user whose email Display shows; null when there is none, so Display falls
        /// back to an empty string.
        /// </summary>
        private User _associatedUser = new User();

        //=== CTOR ======================================================================
        public DesktopArchivedNotificationState(DesktopStateMachine stateMachine) : base("DesktopArchivedNotificationState", stateMachine) 
        {
            _sm = stateMachine;
        }

        //=== PUBLIC METHODS ======================================================================
        public override void Enter() 
        {
            base.Enter();
            
            _sm.SideMenu.ShowMenu(false);
            _sm.MainBackButton.gameObject.SetActive(true);
            // Added on every Enter and removed in Exit, so each visit registers the handler once.
            _sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);
            
            _sm.ArchivedNotificationState_Canvas.enabled = true;
            
            if (string.IsNullOrEmpty(_sm.AuthManager.User.AssociatedUserId))
            {
                // Cleared so a user fetched on an earlier visit is not shown.
                _associatedUser = null;
                Display();
            }
            else
            {
                User associatedUser = new User(_sm.AuthManager.User.AssociatedUserId);
                // Runs as a coroutine on the state machine, and both callbacks call Display, so
                // the loading screen is turned off even when the lookup fails.
                _sm.StartCoroutine(associatedUser.GetWithTask<User>(user =>
                    {
                        if (user == null)
                        {
                            var errorMsg = "Could not find admin";
                            _sm.Popup_ErrorMessagePopup.Display(errorMsg, 3f);
                            Debug.Log(errorMsg);
                        }
                        // Assigned even when null, so after the error popup Display shows an empty
                        // email.
                        _associatedUser = user;
                        Display();
                    },
                    (s) => 
                    {
                        Display();
                    }, 
                    false,false,true, 3));
            }
        }

        public override void Exit() 
        {
            base.Exit();
            
            _sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.MainBackButton.gameObject.SetActive(false);
            
            _sm.ArchivedNotificationState_Canvas.enabled = false;
        }

        public override bool Validate() 
        {
            return true;
        }

        public override void Display() 
        {
            base.Display();
            
            AppManager.SetLoadingScreen(false);
            // Admins see the fixed support address; other roles see the associated user's email,
            // or an empty string when none was found.
            _sm.ArchivedNotification_Email_Text.text = _sm.AuthManager.User.UserRole == User.UserRoles.Admin ? "support@vendor.example" : (_associatedUser != null ? _associatedUser.Email : "");
        }

        //=== PRIVATE METHODS ======================================================================
        private void OnButtonBackClicked()
        {
            // Returning to company selection keeps the session; from any other previous state,
            // remembered credentials are turned off and the user is signed out to the home state.
            if(_sm.GetPreviousState() == _sm.selectCompanyState)
                _sm.Back();
            else
            {
                _sm.AuthManager.RememberUserCredentials = false;
                _sm.AuthManager.SignOut();
                _sm.ChangeState(_sm.homeState);
            }
        }
    }
}
