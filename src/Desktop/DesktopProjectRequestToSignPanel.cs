/*
 * Shows a panel where the user picks contributors of a project to sign a shared file. Open stores
 * the project, file and finish callback, wires the buttons and outside-click closing, then fetches
 * each contributor as a user in parallel. OnGotUser collects the results and OnFailure flags any
 * error. When all fetches end, OnGotAllData either closes the panel on failure or fills the
 * scroller. Scroller selections keep a list of chosen ids, which RequestSignature turns into a
 * deduplicated signer list for the document sign manager; CompleteSigningRequest then runs the
 * callback and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;

namespace Desktop
{
    public class DesktopProjectRequestToSignPanel : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button requestToSignButton;
        [SerializeField] private App.ContributorScrollerController scrollerController;

        [SerializeField] private CheckOnOutsideClick outSideClickChecker;

        private DesktopStateMachine _sm;
        private App.Project _project;
        private bool _failedToGetData;
        private App.SharedFile _sharedFile;
        /// <summary>
        /// Invoked when the signing request completes; Close sets it to null so it cannot fire for
        /// a later project.
        /// </summary>
        private Action _onRequestFinished;
        /// <summary>
        /// Ids of contributors ticked in the scroller; OnContributorSelected keeps each id at most
        /// once.
        /// </summary>
        private List<string> _selectedContributors = new List<string>();
        private List<App.User> _contributors = new List<App.User>();

        public void Open(App.Project project, App.SharedFile sharedFile, Action onRequestFinished)
        {
            _sm = DesktopStateMachine.Instance;
            _project = project;

            _sharedFile = sharedFile;

            _onRequestFinished = onRequestFinished;

            _failedToGetData = false;

            canvas.enabled = true;
            closeButton.onClick.AddListener(Close);
            requestToSignButton.onClick.AddListener(RequestSignature);
            outSideClickChecker.AddListener(Close);

            scrollerController.SetSelectDelegate(OnContributorSelected);
            // Empties the scroller so a previous project's contributors are not shown while the
            // new ones load.
            scrollerController.SetList(null);
            GetAllRequiredData();
        }

        public void Close()
        {
            _project = null;
            _sharedFile = null;
            _onRequestFinished = null;

            _selectedContributors.Clear();
            _contributors.Clear();

            scrollerController.SetList(null);

            canvas.enabled = false;
            closeButton.onClick.RemoveListener(Close);
            requestToSignButton.onClick.RemoveListener(RequestSignature);
            outSideClickChecker.RemoveListener(Close);
        }

        private void GetAllRequiredData()
        {
            // Queues one user fetch per contributor id; the call after the loop awaits them all
            // together.
            foreach (string contributor in _project.Contributors)
            {
                App.User user = new App.User(contributor);
                UniTaskUtility.AddToList(user.GetWithTask<App.User>(OnGotUser, OnFailure));
            }

            UniTaskUtility.WaitAllInParallel(_sm, OnGotAllData).Forget();
        }

        private void OnGotUser(App.User user)
        {
            _contributors.Add(user);
        }

        private void OnFailure(string error)
        {
            // Only records the failure; closing waits until every fetch has finished, in
            // OnGotAllData.
            _failedToGetData = true;
        }

        private void OnGotAllData()
        {
            App.AppManager.SetLoadingScreen(false);

            if (_failedToGetData)
            {
                Close();
                return;
            }

            _selectedContributors = new List<string>();
            ShowList();
        }

        private void ShowList()
        {
            scrollerController.SetList(_contributors);
        }

        private void OnContributorSelected(string userId, bool selected)
        {

            // Adding only when absent and removing only when present keeps the list free of
            // duplicates, even if the scroller reports the same state twice.
            if (selected && !_selectedContributors.Contains(userId))
            {
                _selectedContributors.Add(userId);
            }
            else if (!selected && _selectedContributors.Contains(userId))
            {
                _selectedContributors.Remove(userId);
            }
        }

        private void RequestSignature()
        {
            // Nothing is sent with an empty selection, and the panel stays open so the user can
            // pick.
            if (_selectedContributors.Count < 1)
            {
                _sm.Popup_ErrorMessagePopup.Display("Please, select contributor to sign");
                return;
            }

            List<App.User> signersList = GetSignersList();
            // The selection is cleared right after the signer list is built, so a second click
            // without reselecting gets the empty-selection popup.
            _selectedContributors.Clear();

            App.DocumentSignManager.Instance.RequestDocumentSign(_sm.AuthManager.User, _sharedFile, signersList, CompleteSigningRequest);
        }

        private List<App.User> GetSignersList()
        {
            // Keeps the selected contributors and collapses users who share an email into the
            // first one, so two selected users with the same email yield one signer.
            var results = from contributor in _contributors
                          where _selectedContributors.Contains(contributor.Id)
                          group contributor by contributor.Email into g
                          select g.First();
            return results.ToList();
        }

        private void CompleteSigningRequest()
        {
            App.AppManager.SetLoadingScreen(false);
            _onRequestFinished?.Invoke();
            Close();
        }
    }
}
