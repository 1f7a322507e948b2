/*
 * Runs the screen where a signed-in user changes their email. Enter shows the canvas, attaches the
 * button and input listeners, and at once opens a sign-in popup; cancelling it or failing
 * reauthentication backs out of the state. Each edit stores the typed value and the current
 * account email, and Display enables Save only for a non-blank value that differs from the account
 * email. After a confirmation popup, Save runs a chain of coroutine callbacks: delete the sender
 * identity for the old email, update the auth email, write the new email to the user's record,
 * then sign out and go home. Exit removes every listener Enter added, so entering again does not
 * stack handlers.
 */
using UnityEngine;
using Aldalix.FiniteStateMachine;
using System.Collections.Generic;

namespace App
{
    public class ChangeEmailState : State
    {
        AppStateMachine _sm;
        #region Design References
        [SerializeField] protected Canvas canvas;
        [SerializeField] protected TMPro.TMP_InputField emailInputField;
        [SerializeField] protected UnityEngine.UI.Button backButton;
        [SerializeField] protected UnityEngine.UI.Button mainActionButton;
        [SerializeField] protected UnityEngine.UI.Scrollbar Scrollbar;
        /// <summary>
        /// Latest text typed into the email field, read by Display and by the auth update.
        /// </summary>
        string email;
        /// <summary>
        /// Account email captured on each edit, before any change, so the sender identity for the
        /// old address can be deleted.
        /// </summary>
        string previousEmail;
        #endregion

        public ChangeEmailState(string name, AppStateMachine stateMachine) : base(name, stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            canvas.enabled = true;
            // The field is cleared before its value-changed listener is attached, so this reset
            // does not run OnEmailInputFieldValueChanged.
            emailInputField.text = "";
            backButton.onClick.AddListener(OnButtonBackClicked);
            emailInputField.onValueChanged.AddListener(OnEmailInputFieldValueChanged);
            mainActionButton.onClick.AddListener(OnSaveChangesClicked);
            Scrollbar.value = 1;
            _sm.Popup_ConfirmationPopup_TitleInputPassword.Display(true, false, "Cancel", "Login", "You must sign-in again in order to change your email", "", "", 
                onCancelButtonPress: () => {
                _sm.Back();
            }, 
                onConfirmButtonPress: (value, password) => {
                    // A successful reauthentication only hides the loading screen and the user
                    // stays here. A failure runs the error callback, which leaves the state.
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
            emailInputField.onValueChanged.RemoveListener(OnEmailInputFieldValueChanged);
            mainActionButton.onClick.RemoveListener(OnSaveChangesClicked);
        }

        public override void Display()
        {
            base.Display();

            if (email == null || email.Trim() == "" || email == _sm.AuthManager.User.Email)
            {
                mainActionButton.interactable = false;
                return;
            }

            mainActionButton.interactable = true;
        }

        public override void Clear()
        {
            base.Clear();

            email = "";

            previousEmail = "";
        }
        #region Event Handlers
        void OnButtonBackClicked()
        {
            _sm.Back();
        }

        void OnEmailInputFieldValueChanged(string value)
        {
            // Read from the account on every edit, so it still holds the old address when Save is
            // pressed.
            previousEmail = _sm.AuthManager.User.Email;
            email = value;

            Display();
        }

        void OnSaveChangesClicked()
        {
            _sm.Popup_ConfirmationPopup_Title.Display(true, false, "Cancel", "Confirm", "Are you sure you want to change your email? Once your change is completed, you'll have to sign back in.", null, () =>
            {
                _sm.StartCoroutine(BoldSignManager.instance.DeleteSenderIdentity(previousEmail, OnDeleteSenderIdentity));
            }, isAuthCritical: true);
        }

        void OnDeleteSenderIdentity()
        {
            // Runs only after the sender identity for previousEmail has been deleted.
            _sm.StartCoroutine(_sm.AuthManager.UpdateEmail(email, OnUpdatedSuccess));
        }

        void OnUpdatedSuccess()
        {
            User user = _sm.AuthManager.User;

            Dictionary<string, object> updateList = new();

            // The database record takes the field's current text, which matches the email value
            // stored by the last edit.
            updateList.Add("Email", emailInputField.text);
            user.UpdatePropertiesFromDb(updateList, OnEmailChangedSuccess);
        }

        void OnEmailChangedSuccess()
        {
            // The user is signed out before the home state is entered, and the success message is
            // shown after the switch.
            AppManager.SetLoadingScreen(false);
            _sm.AuthManager.SignOut();
            _sm.ChangeState(_sm.homeState);
            _sm.Popup_SuccessMessagePopup.Display("The verification link has been sent to your email to verify your new email", 3f);
        }
        #endregion
    }
}
