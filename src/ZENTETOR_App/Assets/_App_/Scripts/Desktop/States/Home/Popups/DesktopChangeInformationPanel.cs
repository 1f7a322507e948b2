/*
 * Edits the signed-in user's first and last name. Open prefills both inputs from the user and
 * wires listeners that Close removes. Display keeps save enabled only while both trimmed names are
 * non-empty. Save skips all work when the joined name equals the stored FullName. Otherwise it
 * writes the trimmed names to the database and copies them into the in-memory user. It then looks
 * up the sender identity for the user's email, renames it when one exists, and finally invokes the
 * caller's callback, closes and drops the loading screen.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    using App;
    using System;
    using System.Collections.Generic;
    using BoldSign.Model; 

    public class DesktopChangeInformationPanel : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button saveChangesButton;
        [SerializeField] private TMP_InputField firstNameInput;
        [SerializeField] private TMP_InputField lastNameInput;
        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;
        /// <summary>
        /// Supplied by the caller of Open and run after a save completes, whether or not a sender
        /// identity existed.
        /// </summary>
        private Action _onNameUpdate;

        public void Open(Action onNameUpdate)
        {
            _sm = DesktopStateMachine.Instance;

            _onNameUpdate = onNameUpdate;

            canvas.enabled = true;

            closeButton.onClick.AddListener(OnCloseClicked);
            saveChangesButton.onClick.AddListener(OnSaveChangesClicked);
            firstNameInput.onValueChanged.AddListener(OnFirstNameChanged);
            lastNameInput.onValueChanged.AddListener(OnLastNameChanged);
            outSideClickChecker.AddListener(OnCloseClicked);

            // Assigned after the change listeners are attached, so each changed value triggers
            // Display; the explicit Display below covers text that did not change.
            firstNameInput.text = _sm.AuthManager.User.FirstName;
            lastNameInput.text = _sm.AuthManager.User.LastName;

            Display();
        }

        public void Close()
        {
            canvas.enabled = false;

            closeButton.onClick.RemoveListener(OnCloseClicked);
            saveChangesButton.onClick.RemoveListener(OnSaveChangesClicked);
            firstNameInput.onValueChanged.RemoveListener(OnFirstNameChanged);
            lastNameInput.onValueChanged.RemoveListener(OnLastNameChanged);
            outSideClickChecker.RemoveListener(OnCloseClicked);
        }

        private void Display()
        {
            if(firstNameInput.text.Trim() == "" || lastNameInput.text.Trim() == "")
            {
                saveChangesButton.interactable = false;
                return;
            }

            saveChangesButton.interactable = true;
        }

        private void OnCloseClicked()
        {
            Close();
        }

        private void OnSaveChangesClicked()
        {
            //Compare current name vs new name
            var fullName = string.Join(" ", new[] { firstNameInput.text.Trim(), lastNameInput.text.Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s)) // remove empty names
            .Select(s => s.Trim())                    // trim each part
            );

            // Unchanged name: there is no database call, and the panel closes with the loading
            // screen cleared.
            if (fullName.Equals(_sm.AuthManager.User.FullName))
            {
                Close();
                AppManager.SetLoadingScreen(false);
                return;
            }

            _sm.AuthManager.User
                .UpdatePropertiesFromDb(new Dictionary<string, object>
                {
                    {"FirstName", firstNameInput.text.Trim()},
                    {"LastName", lastNameInput.text.Trim()}
                },
                    () =>
                    {
                        // The in-memory names take the raw field text, while the database received
                        // the trimmed text.
                        _sm.AuthManager.User.FirstName = firstNameInput.text;
                        _sm.AuthManager.User.LastName = lastNameInput.text;

                        // The sender identity is looked up by email only after the database write
                        // succeeds; the nested callback decides whether it needs renaming.
                        _sm.StartCoroutine(BoldSignManager.instance.GetSenderIdentity(_sm.AuthManager.User.Email,
            (SenderIdentityViewModel senderIdentityViewModel) =>
            {
                // Handle a successful fetch
                if (senderIdentityViewModel != null)
                {

                    // FullName is read after FirstName and LastName were assigned above, so the
                    // identity update uses the new names.
                    _sm.StartCoroutine(BoldSignManager.instance.UpdateSenderIdentity(_sm.AuthManager.User.Email,
                            _sm.AuthManager.User.FullName,

                        () =>
                        {
                            _onNameUpdate?.Invoke();
                            Close();
                            AppManager.SetLoadingScreen(false);
                        }, null, true));
                }
                // Handle an error fetching the sender identity
                else
                {
                    // No identity was returned for this email. The name change still counts as
                    // done, so the panel closes and the callback runs without an identity update.
                    Close();
                    _onNameUpdate?.Invoke();
                    AppManager.SetLoadingScreen(false);
                }
            }, null, true));
                    }, null, true);
        }

        /// <summary>
        /// The value argument is unused because Display reads both fields directly.
        /// </summary>
        private void OnFirstNameChanged(string value)
        {
            Display();
        }

        private void OnLastNameChanged(string value)
        {
            Display();
        }
    }
}
