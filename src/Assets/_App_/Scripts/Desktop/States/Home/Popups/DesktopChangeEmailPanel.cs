/*
 * Shows a modal panel where the signed-in user replaces their account email, and runs the new
 * value through a chain of callbacks. Open wires the close, save, input and outside-click
 * listeners, and Close removes the same ones, so every Open should be paired with a Close. A valid
 * save hides the canvas and asks for confirmation. On confirm it deletes the sender identity under
 * the old address, updates the auth email, writes the new email to the user record, then signs the
 * user out and returns to the home state. _email, fed by the input field, is the value carried
 * through every step.
 */
using App;
using BoldSign.Model;
using System;
using System.Collections.Generic;
using TMPro;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class DesktopChangeEmailPanel : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button saveChangesButton;
        [SerializeField] private TMP_InputField emailInputField;
        [SerializeField] private CheckOnOutsideClick outSideClickChecker;
        private DesktopStateMachine _sm;
        /// <summary>
        /// _email mirrors the input text through OnEmailInputFieldValueChanged; _previousEmail
        /// holds the address captured when save is pressed, for the identity deletion.
        /// </summary>
        private string _email;
        private string _previousEmail;

        public void Open()
        {
            _sm = DesktopStateMachine.Instance;
            canvas.enabled = true;
            // The listener is not attached yet, so this clear does not reach
            // OnEmailInputFieldValueChanged; _email is reset by hand on the next line.
            emailInputField.text = "";
            _email = "";
            _previousEmail = "";
            closeButton.onClick.AddListener(Close);
            emailInputField.onValueChanged.AddListener(OnEmailInputFieldValueChanged);
            saveChangesButton.onClick.AddListener(OnSaveChangesClicked);
            outSideClickChecker.AddListener(Close);
        }
        public void Close()
        {
            canvas.enabled = false;

            closeButton.onClick.RemoveListener(Close);
            emailInputField.onValueChanged.RemoveListener(OnEmailInputFieldValueChanged);
            saveChangesButton.onClick.RemoveListener(OnSaveChangesClicked);
            outSideClickChecker.RemoveListener(Close);
            _email = "";
            _previousEmail = "";
        }

        private void OnSaveChangesClicked()
        {
            // Checks run in order: blank, then format, then same-as-current. The first failure
            // shows an error popup and returns before any server call.
            if (string.IsNullOrWhiteSpace(_email.Trim()))
            {
                _sm.Popup_ErrorMessagePopup.Display("Please enter your new email", 3);
                return;
            }
            if (!EmailUtility.IsEmailValid(_email))
            {
                _sm.Popup_ErrorMessagePopup.Display("Please enter valid email", 3);
                return;
            }
            if(_email == _sm.AuthManager.User.Email)
            {
                _sm.Popup_ErrorMessagePopup.Display("Please enter an email address different from your current one", 3);
                return;
            }
            // Captured before any update so that the deletion targets the old address.
            _previousEmail = _sm.AuthManager.User.Email;
            // Only the canvas is hidden so that the confirmation popup shows alone; listeners stay
            // attached until Close runs in OnEmailChangedSuccess.
            canvas.enabled = false;
            _sm.Popup_ConfirmationPopup_Title.Display(true, false, "Cancel", "Confirm",
                "Are you sure you want to change your email? Once your change is completed, you'll have to sign back in.", null,
                () =>
                {
                    // Runs only when Confirm is pressed. Each coroutine in the chain is started on
                    // the state machine, not on this panel.
                    _sm.StartCoroutine(BoldSignManager.instance.DeleteSenderIdentity(_previousEmail, OnDeleteSenderIdentity, null, true));
                });
        }
        private void OnDeleteSenderIdentity()
        {
            // Second step: once the old sender identity is removed, the auth email is changed to
            // _email.
            _sm.StartCoroutine(_sm.AuthManager.UpdateEmail(_email, OnUpdatedSuccess, null, true));
        }
        private void OnUpdatedSuccess()
        {
            // Third step: stores the new address in the user record under the Email key.
            _sm.AuthManager.User
            .UpdatePropertiesFromDb(new Dictionary<string, object>
            {
                {"Email", _email}
            }, OnEmailChangedSuccess, null, true);

        }

        private void OnEmailChangedSuccess()
        {
            AppManager.SetLoadingScreen(false);
            Close();
            // Turned off before SignOut, which matches the confirmation text saying the user must
            // sign back in.
            _sm.AuthManager.RememberUserCredentials = false;
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
            _sm.Popup_SuccessMessagePopup.Display($"The verification link has been sent to your email to verify your new email", 3);
        }
        void OnEmailInputFieldValueChanged(string value)
        {
            _email = value;
        }
    }
}
