/*
 * Runs the screen where a signed-in user changes their password. Enter attaches listeners, resets
 * the three show-password toggles, clears the fields, disables Save and opens a sign-in popup;
 * cancelling it or failing reauthentication goes back. Each field's change handler stores its
 * value and calls Display, which enables Save only when all three values are non-null and
 * non-blank. Save checks that the new password and its confirmation match, asks for confirmation,
 * then updates the password. On success it signs the user out and returns home. Exit detaches the
 * listeners added in Enter.
 */
using UnityEngine;

namespace App
{
    public class ChangePasswordState : Aldalix.FiniteStateMachine.State
    {
        AppStateMachine _sm;
        #region Parsed Data
        /// <summary>
        /// Only gates the Save button in Display. The update itself uses the new-password field.
        /// </summary>
        string currentPassword;
        string newPassword;
        string confirmNewPassword;

        #endregion
        #region Design References
        [SerializeField] protected Canvas canvas;

        [SerializeField] protected UnityEngine.UI.Button backButton;
        [SerializeField] protected UnityEngine.UI.Button mainActionButton;

        [SerializeField] protected TMPro.TMP_InputField currentPasswordInputField;
        [SerializeField] protected TMPro.TMP_InputField newPasswordInputField;
        [SerializeField] protected TMPro.TMP_InputField confirmNewPasswordInputField;

        [SerializeField] protected InputFieldExtra currentPasswordInputFieldExtra;
        [SerializeField] protected InputFieldExtra newPasswordInputFieldExtra;
        [SerializeField] protected InputFieldExtra confirmNewPasswordInputFieldExtra;

        [SerializeField] protected UnityEngine.UI.Scrollbar Scrollbar;
        #endregion

        public ChangePasswordState(string name, AppStateMachine stateMachine) : base(name, stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            canvas.enabled = true;

            backButton.onClick.AddListener(OnButtonBackClicked);
            mainActionButton.onClick.AddListener(OnSaveChangesClicked);
            currentPasswordInputField.onValueChanged.AddListener(OnCurrentPasswordChanged);
            newPasswordInputField.onValueChanged.AddListener(OnNewPasswordChanged);
            confirmNewPasswordInputField.onValueChanged.AddListener(OnConfirmPasswordChanged);
            
            currentPasswordInputFieldExtra.ResetShowPassword();
            newPasswordInputFieldExtra.ResetShowPassword();
            confirmNewPasswordInputFieldExtra.ResetShowPassword();

            currentPasswordInputField.text = "";
            newPasswordInputField.text = "";
            confirmNewPasswordInputField.text = "";

            // Save starts disabled, and Display re-evaluates it only when one of the three fields
            // reports a change.
            mainActionButton.interactable = false;
            Scrollbar.value = 1;

            _sm.Popup_ConfirmationPopup_TitleInputPassword.Display(true, false, "Cancel", "Login", "You must sign-in again in order to change your password", "", "", 
                onCancelButtonPress: () => {
                _sm.Back();
            }, 
                onConfirmButtonPress: (value, password) => {
                    // Same reauthentication flow as the email screen: success only hides the
                    // loading screen, failure goes back.
                    _sm.StartCoroutine(_sm.AuthManager.Reauthenticate(value, password, () => {
                        AppManager.SetLoadingScreen(false);
                    }, (error) => {
                        _sm.Back();
                    }));

            });
        }

        public override void Exit()
        {
            base.Exit();

            canvas.enabled = false;

            backButton.onClick.RemoveListener(OnButtonBackClicked);
            mainActionButton.onClick.RemoveListener(OnSaveChangesClicked);
            currentPasswordInputField.onValueChanged.RemoveListener(OnCurrentPasswordChanged);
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

            // For example, current "old1", new "  " and confirm "x" keep Save disabled because the
            // new password trims to empty. Matching is not checked here but on Save.
            if (currentPassword == null || newPassword == null || confirmNewPassword == null || string.IsNullOrEmpty(currentPassword.Trim()) || string.IsNullOrEmpty(newPassword.Trim()) || string.IsNullOrEmpty(confirmNewPassword.Trim()))
            {
                mainActionButton.interactable = false;
                return;
            }

            mainActionButton.interactable = true;
        }

        public override void Clear()
        {
            base.Clear();

            currentPassword = null;
            newPassword = null;
            confirmNewPassword = null;
        }
        #region Event Handlers
        void OnButtonBackClicked()
        {
            _sm.Back();
        }
        void OnSaveChangesClicked()
        {
            // string.Equals is ordinal and case-sensitive, so "Abc1" and "abc1" count as a
            // mismatch. The popup shows for 3 seconds and no confirmation is asked.
            if (!newPasswordInputField.text.Equals(confirmNewPasswordInputField.text))
            {
                string errorMessage = "Password mismatch";
                Debug.LogError(errorMessage);
                _sm.Popup_ErrorMessagePopup.Display(errorMessage, 3);
                return;
            }

            _sm.Popup_ConfirmationPopup_Title.Display(true, false, "Cancel", "Confirm", "Are you sure you want to change your password? Once your change is completed, you'll have to sign back in.", null, () =>
            {
                // The new password is read from the field when the user confirms, not when Save
                // was pressed.
                _sm.StartCoroutine(_sm.AuthManager.UpdatePassword(newPasswordInputField.text, OnPasswordChangedSuccess, null, true, true));
            }, isAuthCritical: true);
        }

        void OnPasswordChangedSuccess()
        {
            AppManager.SetLoadingScreen(false);
            // The user is signed out before the home state is entered, so home starts without a
            // signed-in user.
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
        }
        /// <summary>
        /// Each field handler stores its value and re-runs Display, so the button tracks every
        /// keystroke.
        /// </summary>
        void OnCurrentPasswordChanged(string value) { currentPassword = value; Display(); }
        void OnNewPasswordChanged(string value) { newPassword = value; Display(); }
        void OnConfirmPasswordChanged(string value) { confirmNewPassword = value; Display(); }

        #endregion
    }
}
