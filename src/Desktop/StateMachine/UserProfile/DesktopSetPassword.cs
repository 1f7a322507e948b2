/*
 * Lets a user choose a new password. Two input fields feed cached values, and the save button is
 * enabled only when both values are non-blank. Saving checks that the fields match, updates the
 * password through the auth manager, marks the user record as having set a password and returns
 * home. If the auth manager reports that a recent login is required, the state reauthenticates
 * once with the user's stored temporary password and repeats the update with retry turned off.
 * Enter assigns the shared UI references that Exit and the handlers rely on.
 */
using App;
using Aldalix;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using static UnityEngine.UI.Button;
using static TMPro.TMP_InputField;

namespace Desktop
{
    public class DesktopSetPassword : State
    {
        private DesktopStateMachine _sm;

        private string newPassword;
        private string confirmNewPassword;

        /// <summary>
        /// Protected references to shared UI, filled at the start of Enter and used by the handlers
        /// and Exit.
        /// </summary>
        protected Canvas canvas;
        protected Button backButton;
        protected Button mainActionButton;
        protected TMP_InputField newPasswordInputField;
        protected TMP_InputField confirmNewPasswordInputField;

        public DesktopSetPassword(DesktopStateMachine stateMachine) : base("DesktopSetPassword", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            // Assigned before calling base.Enter, so the references are already set while it runs.
            canvas = _sm.SetPassword_Canvas;
            backButton = _sm.MainBackButton;
            mainActionButton = _sm.SetPassword_Button_SaveChanges;
            newPasswordInputField = _sm.SetPassword_Input_NewPassword;
            confirmNewPasswordInputField = _sm.SetPassword_Input_ConfirmPassword;

            base.Enter();

            canvas.enabled = true;
            _sm.MainBackButton.gameObject.SetActive(true);
            _sm.SideMenu.ShowMenu(false);

            backButton.onClick.AddListener(OnButtonBackClicked);
            mainActionButton.onClick.AddListener(OnSaveChangesClicked);
            newPasswordInputField.onValueChanged.AddListener(OnNewPasswordChanged);
            confirmNewPasswordInputField.onValueChanged.AddListener(OnConfirmPasswordChanged);

            // Setting the text to empty raises onValueChanged when a field held text, because the
            // listeners are attached above. The button is disabled explicitly in case no event
            // fires.
            newPasswordInputField.text = "";
            confirmNewPasswordInputField.text = "";
            mainActionButton.interactable = false;
            _sm.SetPassword_InputFieldExtra_NewPassword.ResetShowPassword();
            _sm.SetPassword_InputFieldExtra_ConfirmPassword.ResetShowPassword();

            AppManager.SetLoadingScreen(false);
        }

        public override void Exit()
        {
            base.Exit();
            canvas.enabled = false;
            _sm.MainBackButton.gameObject.SetActive(false);
            backButton.onClick.RemoveListener(OnButtonBackClicked);
            mainActionButton.onClick.RemoveListener(OnSaveChangesClicked);
            newPasswordInputField.onValueChanged.RemoveListener(OnNewPasswordChanged);
            confirmNewPasswordInputField.onValueChanged.RemoveListener(OnConfirmPasswordChanged);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();
            // Null means the field has not been edited since Clear. Whitespace-only input counts
            // as empty: for example, "  " trims to "" and keeps the button disabled.
            if (newPassword == null || confirmNewPassword == null || string.IsNullOrEmpty(newPassword.Trim())
                || string.IsNullOrEmpty(confirmNewPassword.Trim()))
            {
                mainActionButton.interactable = false;
                return;
            }

            mainActionButton.interactable = true;
        }

        public override void Clear()
        {
            base.Clear();
            // Null rather than empty, so Display treats an untouched field as missing.
            newPassword = null;
            confirmNewPassword = null;
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnSaveChangesClicked()
        {
            // Compares the live field text, not the cached values. A mismatch shows a 3-second
            // error and stops before any request is made.
            if (!newPasswordInputField.text.Equals(confirmNewPasswordInputField.text))
            {
                string msg = "Password mismatch";
                Debug.LogError(msg);
                _sm.Popup_ErrorMessagePopup.Display(msg, 3f);
                return;
            }
            // Passing true allows one reauthenticate-and-retry if the update reports that a recent
            // login is required.
            UpdatePassword(true);
        }

        private void OnNewPasswordChanged(string value)
        {
            newPassword = value;
            Display();
        }

        private void OnConfirmPasswordChanged(string value)
        {
            confirmNewPassword = value;
            Display();
        }

        /// <summary>
        /// Update password for user. Optionally retry when token is too old and apply
        /// new password after trying to reauthenticate user. This shouldn't happen
        /// when using invited users in Home Owner, because they always have to provide
        /// a password. 
        /// </summary>
        /// <param name="allowRetry"></param>
        private void UpdatePassword(bool allowRetry)
        {
            // Runs the auth manager's update coroutine through the state machine's StartCoroutine.
            // Success continues to MarkUserSetPasswordInDataBase, and failure carries allowRetry
            // into OnPasswordUpdateError.
            _sm.StartCoroutine(_sm.AuthManager.UpdatePassword(newPassword, MarkUserSetPasswordInDataBase, (string error) => { OnPasswordUpdateError(error, allowRetry); }));
        }

        private void MarkUserSetPasswordInDataBase()
        {
            // The flag is set on the in-memory user before saving, and the move home happens only
            // from the save's success callback.
            _sm.AuthManager.User.HasSetPassword = true;
            _sm.AuthManager.User.AddOrUpdateDb(OnUpdateSuccess);
        }

        private void OnUpdateSuccess()
        {
            AppManager.SetLoadingScreen(false);
            _sm.GoToHomeState(false);
        }

        /// <summary>
        /// Do a retry when idToken was too old
        /// needs use account that has password authentication set up
        /// </summary>
        /// <param name="error"></param>
        private void OnPasswordUpdateError(string error, bool allowRetry)
        {
            // Uses an exact string match on the error text. Only the first attempt can retry,
            // because RetryUpdatePassword calls UpdatePassword(false).
            if (allowRetry &&
                error.Equals("Requires recent login"))
            {
                RetryUpdatePassword();
            }
            else
            {
                AppStateMachine.Instance.Popup_ErrorMessagePopup.Display(error, 3f);   // show this if there is a problem with reauthenticating
                Debug.LogError(error);
            }
        }

        private void RetryUpdatePassword()
        {
            // Without a stored temporary password there is nothing to reauthenticate with, so the
            // state shows an error and goes back.
            if (_sm.AuthManager.User.TemporaryPassword == null ||
                _sm.AuthManager.User.TemporaryPassword == "")
            {
                string message = "Temporary password not set. Please login.";
                Debug.LogError(message);
                _sm.Popup_ErrorMessagePopup.Display(message, 3f);   // show this if there is a problem with reauthenticating
                _sm.Back();
                return;
            }
            _sm.StartCoroutine(_sm.AuthManager.Reauthenticate(
                    _sm.AuthManager.User.Email,
                    _sm.AuthManager.User.TemporaryPassword,
                    () => { UpdatePassword(false); },
                    // We use _sm.AuthManager.User.TemporaryPassword because we don't really know what password that was used
                    // to authenticate. When using this state as home owner, this should be fine.
                    null
                ));
        }
    }
}
