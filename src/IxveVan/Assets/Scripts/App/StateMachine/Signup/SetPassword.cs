/*
 * Signup screen where a new user sets a password. Enter first pulls the canvas, buttons, inputs
 * and scroll rect from the state machine, then attaches listeners, clears the fields, disables
 * Save and scrolls to the top. Display enables Save once both values are non-blank; Save checks
 * that they match and calls UpdatePassword. On success the user's HasSetPassword flag is set and
 * saved to the database before going home. If the auth update fails with "Requires recent login",
 * it reauthenticates once with the user's temporary password and retries with retries disabled, so
 * a second failure only shows the error.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class SetPassword : State
    {
        AppStateMachine _sm;
        #region Input Parameters
        string newPassword;
        string confirmNewPassword;
        #endregion

        #region Design Canvas Objects
        [SerializeField] protected Canvas canvas;

        [SerializeField] protected UnityEngine.UI.Button backButton;
        [SerializeField] protected UnityEngine.UI.Button mainActionButton;

        [SerializeField] protected TMPro.TMP_InputField newPasswordInputField;
        [SerializeField] protected TMPro.TMP_InputField confirmNewPasswordInputField;

        [SerializeField] protected UnityEngine.UI.ScrollRect setPassword_ScrollRect_Content;
        #endregion
        
        public SetPassword(AppStateMachine stateMachine) : base("SetPassword", stateMachine)
        {
            _sm = stateMachine;
        }
        
        public override void Enter()
        {
            // References are assigned on every Enter, before base.Enter, so Exit later removes
            // listeners from these same objects.
            canvas = _sm.SetPassword_Canvas;

            backButton = _sm.SetPassword_Button_Back;
            mainActionButton = _sm.SetPassword_Button_SaveChanges;

            newPasswordInputField = _sm.SetPassword_Input_NewPassword;
            confirmNewPasswordInputField = _sm.SetPassword_Input_ConfirmPassword;

            setPassword_ScrollRect_Content = _sm.SetPassword_ScrollRect_Content;

            base.Enter();

            canvas.enabled = true;

            backButton.onClick.AddListener(OnButtonBackClicked);
            mainActionButton.onClick.AddListener(OnSaveChangesClicked);

            newPasswordInputField.onValueChanged.AddListener(OnNewPasswordChanged);
            confirmNewPasswordInputField.onValueChanged.AddListener(OnConfirmPasswordChanged);

            newPasswordInputField.text = "";
            confirmNewPasswordInputField.text = "";

            mainActionButton.interactable = false;

            // A normalized position of 1 is the top of the scroll content.
            setPassword_ScrollRect_Content.verticalNormalizedPosition = 1;

            // The show-password toggles come straight from the state machine; they are not cached
            // in fields.
            _sm.SetPassword_InputFieldExtra_NewPassword.ResetShowPassword();
            _sm.SetPassword_InputFieldExtra_ConfirmPassword.ResetShowPassword();
        }

        public override void Exit()
        {
            base.Exit();

            canvas.enabled = false;

            backButton.onClick.RemoveListener(OnButtonBackClicked);
            mainActionButton.onClick.RemoveListener(OnSaveChangesClicked);

            newPasswordInputField.onValueChanged.RemoveListener(OnNewPasswordChanged);
            confirmNewPasswordInputField.onValueChanged.RemoveListener(OnConfirmPasswordChanged);
        }

        public override bool Validate() { return true; }

        public override void Display()
        {
            base.Display();

            if (newPassword == null || confirmNewPassword == null || string.IsNullOrEmpty(newPassword.Trim()) || string.IsNullOrEmpty(confirmNewPassword.Trim()))
            {
                mainActionButton.interactable = false;
                return;
            }

            mainActionButton.interactable = true;
        }
        public override void Clear()
        {
            base.Clear();

            newPassword = null;
            confirmNewPassword = null;
        }

        void OnButtonBackClicked() { _sm.Back(); }
        void OnSaveChangesClicked()
        {
            if (!newPasswordInputField.text.Equals(confirmNewPasswordInputField.text))
            {
                string errorMessage = "Password mismatch";
                Debug.LogError(errorMessage);
                // The mismatch is reported for 3 seconds and no update is attempted.
                _sm.Popup_ErrorMessagePopup.Display(errorMessage, 3);
                return;
            }

            // First attempt, so one reauthenticate-and-retry is allowed.
            UpdatePassword(true);
        }
        void OnNewPasswordChanged(string value) { newPassword = value; Display(); }
        void OnConfirmPasswordChanged(string value) { confirmNewPassword = value; Display(); }

        void UpdatePassword(bool allowRetry)
        {
            // Uses the stored newPassword value, which the change handler keeps equal to the field
            // text.
            _sm.StartCoroutine(_sm.AuthManager.UpdatePassword(newPassword, MarkUserSetPasswordInDataBase, (error) => OnPasswordUpdateError(error, allowRetry)));
        }
        
        void MarkUserSetPasswordInDataBase()
        {
            // The flag is set on the in-memory user before the database write, and the write's
            // success callback leads home.
            _sm.AuthManager.User.HasSetPassword = true;
            _sm.AuthManager.User.AddOrUpdateDb(OnUpdateSuccess);
        }

        void OnUpdateSuccess()
        {
            AppManager.SetLoadingScreen(false);
            _sm.GoToHomeState(false);
        }

        void OnPasswordUpdateError(string error, bool allowRetry)
        {
            //Check if fb requires to reauthenticate first
            if (allowRetry && error.Equals("Requires recent login"))
            {
                // Only the first attempt gets here. The retry passes allowRetry false, so a second
                // "Requires recent login" falls through to the popup instead of looping. The match
                // is exact and case-sensitive.
                RetryUpdatePassword();
                return;
            }

            AppStateMachine.Instance.Popup_ErrorMessagePopup.Display(error, 3);
            Debug.LogError(error);

        }

        void RetryUpdatePassword()
        {
            // Without a temporary password there is nothing to reauthenticate with, so the user is
            // told to log in and sent back.
            if (_sm.AuthManager.User.TemporaryPassword == null || _sm.AuthManager.User.TemporaryPassword == "")
            {
                string errorMessage = "Temporary password not set. Please login.";
                Debug.LogError(errorMessage);
                _sm.Popup_ErrorMessagePopup.Display(errorMessage, 3);
                _sm.Back();
                return;
            }

            // Reauthenticates with the account email and temporary password, then retries once
            // with retries disabled.
            _sm.StartCoroutine(_sm.AuthManager.Reauthenticate(_sm.AuthManager.User.Email, _sm.AuthManager.User.TemporaryPassword, () => UpdatePassword(false)));
        }
    }
}
