/*
 * Shows a read-only popup with a shared file's creator, display name and date. Open clears the
 * three labels, shows the canvas, and fetches the owner's user record through a coroutine on the
 * state machine while the loading screen is on. On success, all three labels are filled together.
 * On failure the panel closes with the labels still blank.
 */
using System.Globalization;
using App;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class DesktopFileInfoPanel : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button closeButton;
        [SerializeField] private TextMeshProUGUI dateValue;
        [SerializeField] private TextMeshProUGUI creatorValue;
        [SerializeField] private TextMeshProUGUI fileNameValue;
        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;

        private SharedFile _sharedFile;

        public void Open(SharedFile sharedFile)
        {
            _sm = DesktopStateMachine.Instance;

            _sharedFile = sharedFile;

            creatorValue.text = "";
            fileNameValue.text = "";
            dateValue.text = "";

            canvas.enabled = true;

            closeButton.onClick.AddListener(Close);
            outSideClickChecker.AddListener(Close);

            GetCreator(_sharedFile);
        }

        public void Close()
        {
            canvas.enabled = false;

            closeButton.onClick.RemoveListener(Close);
            outSideClickChecker.RemoveListener(Close);
        }

        private void GetCreator(SharedFile sharedFile)
        {
            AppManager.SetLoadingScreen(true);

            // A user object is built from the file's OwnerId so that its record can be fetched for
            // the creator label.
            var initiator = new App.User(sharedFile.OwnerId);

            _sm.StartCoroutine(initiator.GetWithTask<User>(OnGetCreator, OnGetFailure, false, false, true));
        }

        private void OnGetCreator(User creator)
        {
            AppManager.SetLoadingScreen(false);
            creatorValue.text = creator.FullNameOrEmail;
            fileNameValue.text = _sharedFile.GenericFile.FileDisplayName;
            // The timestamp is resolved and converted to local time for the current user. It is
            // then formatted as two-digit month, two-digit day and four-digit year separated by
            // slashes, whatever the device culture.
            dateValue.text = DateTimeUtility.ToLocalTime(_sharedFile.GetTimestampDateTime(_sm.AuthManager.User), _sm.AuthManager.User).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The error text is not shown; the panel simply closes.
        /// </summary>
        private void OnGetFailure(string error)
        {
            Close();
        }
    }
}
