/*
 * Runs a modal panel for changing the signed-in user's password, with three input fields, a save
 * button and a confirmation step. Open adds the button, field and outside-click listeners that
 * Close removes, resets the show-password toggles, clears the fields and recomputes the save
 * button. Each field change stores its text in a mirror string and calls Display, which enables
 * save only when all three hold non-blank text. On a confirmed save the new password goes to
 * AuthManager.UpdatePassword. On success the loading screen is dropped, the panel closes,
 * remembered credentials are turned off and the user is signed out to the home state.
 */
using System;
using TMPro;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class DesktopChangePasswordPanel : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Button saveButton;
        [SerializeField] private TMP_InputField currentPasswordInputField;
        [SerializeField] private TMP_InputField newPasswordInputField;
        [SerializeField] private TMP_InputField confirmNewPasswordInputField;
        [SerializeField] private InputFieldExtra currentPasswordInputFieldExtra;
        [SerializeField] private InputFieldExtra newPasswordInputFieldExtra;
        [SerializeField] private InputFieldExtra confirmNewPasswordInputFieldExtra;
        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;

        /// <summary>
        /// Mirrors of the three fields, kept current by the change handlers. Display reads only
        /// these, while OnSaveChangesClicked reads the fields' text directly.
        /// </summary>
        private string currentPassword = string.Empty;
        private string newPassword = string.Empty;
        private string confirmNewPassword = string.Empty;

        public void Open()
        {
            _sm = DesktopStateMachine.Instance;

            canvas.enabled = true;

            cancelButton.onClick.AddListener(Close);
            saveButton.onClick.AddListener(OnSaveChangesClicked);
            currentPasswordInputField.onValueChanged.AddListener(OnCurrentPasswordChanged);
            newPasswordInputField.onValueChanged.AddListener(OnNewPasswordChanged);
            confirmNewPasswordInputField.onValueChanged.AddListener(OnConfirmPasswordChanged);
            outSideClickChecker.AddListener(Close);

            //Reset View Password for the three fields
            currentPasswordInputFieldExtra.ResetShowPassword();
            newPasswordInputFieldExtra.ResetShowPassword();
            confirmNewPasswordInputFieldExtra.ResetShowPassword();

            //Clear input fields
            currentPasswordInputField.text = "";
            newPasswordInputField.text = "";
            confirmNewPasswordInputField.text = "";

            // Disabled up front; the Display call below recomputes it from the mirror strings.
            saveButton.interactable = false;

            Display();
        }

        public void Close()
        {
            canvas.enabled = false;

            cancelButton.onClick.RemoveListener(Close);
            saveButton.onClick.RemoveListener(OnSaveChangesClicked);
            currentPasswordInputField.onValueChanged.RemoveListener(OnCurrentPasswordChanged);
            newPasswordInputField.onValueChanged.RemoveListener(OnNewPasswordChanged);
            confirmNewPasswordInputField.onValueChanged.RemoveListener(OnConfirmPasswordChanged);
            outSideClickChecker.RemoveListener(Close);

            currentPasswordInputField.text = "";
            newPasswordInputField.text = "";
            confirmNewPasswordInputField.text = "";

            currentPassword = string.Empty;
            newPassword = string.Empty;
            confirmNewPassword = string.Empty;
        }

        private void Display()
        {
            // Whitespace-only values count as empty. For example, with "abc", "   " and "x", the
            // middle one trims to "" and save stays disabled.
            if (string.IsNullOrEmpty(currentPassword.Trim()) || string.IsNullOrEmpty(newPassword.Trim()) || string.IsNullOrEmpty(confirmNewPassword.Trim()))
            {
                saveButton.interactable = false;
                return;
            }

            saveButton.interactable = true;
        }

        private void OnSaveChangesClicked()
        {
            // Raw, case-sensitive comparison with no trimming, so "Pass1" against "pass1" or
            // "Pass1 " is a mismatch and nothing is sent.
            if (!newPasswordInputField.text.Equals(confirmNewPasswordInputField.text))
            {
                var msg = "Password mismatch";
                Debug.LogError(msg);
                _sm.Popup_ErrorMessagePopup.Display(msg);
                return;
            }

            // The update starts only on Confirm. The new password is read from the field at that
            // moment, not when save was first pressed.
            _sm.Popup_ConfirmationPopup_Title.Display(true, false, "Cancel", "Confirm",
                         "Are you sure you want to change your password? Once your change is completed, you'll have to sign back in.", null,
                            () => { _sm.StartCoroutine(_sm.AuthManager.UpdatePassword(newPasswordInputField.text,
                                            OnPasswordChangedSuccess, null, true)); });
        }

        private void OnPasswordChangedSuccess()
        {
            //Exit Loading Screen, Close panel, Logout 
            App.AppManager.SetLoadingScreen(false);

            Close();

            // Turned off before SignOut, which matches the confirmation text saying the user must
            // sign back in.
            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
        }

        /// <summary>
        /// Each of the three handlers updates its own mirror string and then reruns Display, so the
        /// save button tracks every keystroke.
        /// </summary>
        private void OnCurrentPasswordChanged(string value)
        {
            currentPassword = value;
            Display();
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
    }
}
