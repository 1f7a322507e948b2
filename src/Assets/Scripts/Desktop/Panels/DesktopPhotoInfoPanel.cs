/*
 * Shows a photo's creator, display name and date in a canvas panel. Open blanks the three text
 * fields, shows the canvas and wires the close button and the outside-click checker to Close. It
 * then fetches the creator user as a coroutine run on the shared state machine. The fields are
 * filled only when that fetch succeeds, and a failed fetch closes the panel.
 */
using System.Globalization;
using App;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class DesktopPhotoInfoPanel : MonoBehaviour
    {
        [SerializeField] 
        private Canvas canvas;

        [SerializeField] 
        private Button closeButton;

        [SerializeField] 
        private TextMeshProUGUI dateValue;
        
        [SerializeField] 
        private TextMeshProUGUI creatorValue;

        [SerializeField] 
        private TextMeshProUGUI photoNameValue;
        
        [SerializeField] 
        private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;
        private ProjectPhoto _projectPhoto;
        
        /// <summary>
        /// The fields are blanked before the fetch so that values from a previously opened photo
        /// are not shown while the new creator loads.
        /// </summary>
        public void Open(ProjectPhoto projectPhoto)
        {
            _sm = DesktopStateMachine.Instance;
            _projectPhoto = projectPhoto;

            creatorValue.text = string.Empty;
            photoNameValue.text = string.Empty;
            dateValue.text = string.Empty;
            
            canvas.enabled = true;
            closeButton.onClick.AddListener(Close);
            outSideClickChecker.AddListener(Close);

            GetCreator(_projectPhoto);
        }

        /// <summary>
        /// Removes the same two listeners Open added, so closing and reopening does not stack extra
        /// Close handlers on the button or the checker.
        /// </summary>
        public void Close()
        {
            canvas.enabled = false;
            closeButton.onClick.RemoveListener(Close);
            outSideClickChecker.RemoveListener(Close);
        }

        private void GetCreator(ProjectPhoto projectPhoto)
        {
            AppManager.SetLoadingScreen(true);

            var creatorTask = new User(projectPhoto.CreatorId);
            _sm.StartCoroutine(creatorTask.GetWithTask<User>
            (
                OnGetCreator,
                OnGetFailure
            ));
        }

        private void OnGetCreator(User creator)
        {
            AppManager.SetLoadingScreen(false);
            
            creatorValue.text = creator.FullNameOrEmail;
            photoNameValue.text = _projectPhoto.FileDisplayName;
            // Converts the photo timestamp to the signed-in user's local time, then formats it as
            // month/day/year with the invariant culture so the separators do not change with the
            // device locale.
            dateValue.text = DateTimeUtility.ToLocalTime(_projectPhoto.GetTimestampDateTime(_sm.AuthManager.User), _sm.AuthManager.User).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        private void OnGetFailure(string error)
        {
            Close();
        }
    }
}
