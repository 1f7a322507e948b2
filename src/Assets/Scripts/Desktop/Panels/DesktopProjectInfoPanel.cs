/*
 * Shows a project's creator, goal and date in a canvas panel. Open blanks the fields, shows the
 * canvas, wires the close button and outside clicks to Close, then fetches the creator user
 * through a coroutine on the state machine. The fields are filled only when that fetch succeeds,
 * and a failed fetch closes the panel.
 */
using System.Globalization;
using App;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
    public class DesktopProjectInfoPanel : MonoBehaviour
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
        private TextMeshProUGUI goalValue;
        
        [SerializeField] 
        private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;
        private Project _project;
        
        public void Open(Project project)
        {
            _sm = DesktopStateMachine.Instance;
            _project = project;

            creatorValue.text = string.Empty;
            goalValue.text = string.Empty;
            dateValue.text = string.Empty;
            
            canvas.enabled = true;
            closeButton.onClick.AddListener(Close);
            outSideClickChecker.AddListener(Close);

            GetCreator(_project);
        }

        public void Close()
        {
            canvas.enabled = false;
            closeButton.onClick.RemoveListener(Close);
            outSideClickChecker.RemoveListener(Close);
        }

        private void GetCreator(Project project)
        {
            // When CreatorId is null, empty or whitespace, the customer id is fetched instead, and
            // that user's name is shown as the creator.
            var creatorTask = new User(string.IsNullOrWhiteSpace(project.CreatorId) ? project.CustomerId : project.CreatorId);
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
            // The project's call-to-action value is shown as the goal, in its spaced string form.
            goalValue.text = _project.ProjectCta.ToSpacedString();
            // The timestamp is converted to the signed-in user's local time first, then written as
            // month/day/year with the invariant culture, independent of the device locale.
            dateValue.text = DateTimeUtility.ToLocalTime(_project.GetTimestampDateTime(_sm.AuthManager.User), _sm.AuthManager.User).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        private void OnGetFailure(string error)
        {
            Close();
        }
    }
}
