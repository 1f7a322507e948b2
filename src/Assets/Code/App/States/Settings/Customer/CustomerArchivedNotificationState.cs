/*
 * Shows the archived-account notice with an email address the customer can contact. Enter shows
 * the canvas and wires the back button, then either skips the lookup when the user has no
 * associated user or fetches that user. Every path ends in Display, which turns off the loading
 * screen and picks the email. The back button either returns to company selection or signs the
 * user out and goes home.
 */
using UnityEngine;
using UnityEngine.Events;

namespace App
{
    public class CustomerArchivedNotificationState : Aldalix.FiniteStateMachine.State
    {
        private AppStateMachine _sm;
        /// <summary>
        /// Starts as an empty User. A failed fetch leaves whatever this holds, either that object
        /// or the user set on an earlier visit.
        /// </summary>
        private User _associatedUser = new();

        public CustomerArchivedNotificationState(AppStateMachine stateMachine) : base("CustomerArchivedNotificationState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.customerArchivedNotification_Button_Back.onClick.AddListener(OnButtonBackClicked);

            _sm.customerArchivedNotification_Canvas.enabled = true;

            if (string.IsNullOrEmpty(_sm.AuthManager.User.AssociatedUserId))
            {
                // Null makes Display show an empty email for non-admins.
                _associatedUser = null;
                Display();
                return;
            }

            App.User associatedUser = new App.User(_sm.AuthManager.User.AssociatedUserId);

            _sm.StartCoroutine(associatedUser.GetWithTask(
                (User user) =>
                {
                    if (user == null)
                    {
                        string errorMessage = "Could not find salesperson";
                        _sm.Popup_ErrorMessagePopup.Display(errorMessage, 3f);
                        Debug.Log(errorMessage);
                    }
                    // Assigned even when null, so a missing user gives an empty email instead of a
                    // stale one.
                    _associatedUser = user;
                    Display();
                },
                (string s) =>
                {
                    Display();
                }, allowStorageCache: false, printDebugMessages: false, removePatternsFromClassName: true, printErrorDelay: 3
                ));
        }

        public override void Exit()
        {
            base.Exit();

            _sm.customerArchivedNotification_Button_Back.onClick.RemoveListener(OnButtonBackClicked);

            _sm.customerArchivedNotification_Canvas.enabled = false;
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();
            App.AppManager.SetLoadingScreen(false);
            // Admins see the fixed support address. Other roles see the associated user's email,
            // or an empty string when no user was found.
            _sm.customerArchivedNotification_Email_Text.text = _sm.AuthManager.User.UserRole == User.UserRoles.Admin ? "support@vendor.example" : _associatedUser != null ? _associatedUser.Email : "";
        }

        private void OnButtonBackClicked()
        {

            // Coming from company selection only goes back. Any other route turns off remembered
            // credentials, signs out and lands on the home state.
            if (_sm.GetPreviousState() == _sm.selectCompanyState)
            {
                _sm.Back();
                return;
            }
            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
        }
    }
}
