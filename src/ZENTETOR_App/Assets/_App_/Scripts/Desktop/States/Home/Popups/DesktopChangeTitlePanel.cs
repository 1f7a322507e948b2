/*
 * Edits the signed-in user's job title. Open prefills the input with JobTitleOrDefault and wires
 * listeners that Close removes. Display enables save only for non-blank trimmed text. Save trims
 * the text and, if it differs from JobTitle, writes it to the database. On success it stores the
 * title on the in-memory user, closes, invokes the caller's callback and clears the loading
 * screen.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class DesktopChangeTitlePanel : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button saveChangesButton;
        [SerializeField] private TMP_InputField titleInput;
        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;
        /// <summary>
        /// Supplied by the caller of Open and run only after a title actually changes and the
        /// database write succeeds.
        /// </summary>
        private Action _onTitleUpdate;

        public void Open(Action onTitleUpdate)
        {
            _sm = DesktopStateMachine.Instance;

            _onTitleUpdate = onTitleUpdate;

            canvas.enabled = true;

            closeButton.onClick.AddListener(OnCloseClicked);
            saveChangesButton.onClick.AddListener(OnSaveChangesClicked);
            titleInput.onValueChanged.AddListener(OnTitleChanged);
            outSideClickChecker.AddListener(OnCloseClicked);

            // The prefill comes from JobTitleOrDefault, while the save check below compares
            // against JobTitle.
            titleInput.text = _sm.AuthManager.User.JobTitleOrDefault;

            Display();
        }

        public void Close()
        {
            canvas.enabled = false;

            closeButton.onClick.RemoveListener(OnCloseClicked);
            saveChangesButton.onClick.RemoveListener(OnSaveChangesClicked);
            titleInput.onValueChanged.RemoveListener(OnTitleChanged);
            outSideClickChecker.RemoveListener(OnCloseClicked);
        }

        private void Display()
        {
            // Whitespace-only text trims to "", which disables save.
            saveChangesButton.interactable = titleInput.text.Trim() != "";
        }

        private void OnCloseClicked()
        {
            Close();
        }

        private void OnSaveChangesClicked()
        {
            var title = titleInput.text.Trim();

            // Case-sensitive: "Manager" against a stored "manager" counts as a change and is
            // written.
            if (title.Equals(_sm.AuthManager.User.JobTitle))
            {
                Close();
                App.AppManager.SetLoadingScreen(false);
                return;
            }

            _sm.AuthManager.User
                .UpdatePropertiesFromDb(new Dictionary<string, object>
                {
                    {"JobTitle", title}
                },
                    () =>
                    {
                        // Stores the same trimmed string that was sent to the database, so memory
                        // and record agree.
                        _sm.AuthManager.User.JobTitle = title;
                        Close();
                        _onTitleUpdate?.Invoke();
                        App.AppManager.SetLoadingScreen(false);
                    }, null, true);
        }

        /// <summary>
        /// The value argument is unused because Display reads the field directly.
        /// </summary>
        private void OnTitleChanged(string value)
        {
            Display();
        }
    }
}
