/*
 * Lets a user add members of their company to a project's contributors. Open wires the buttons,
 * the team and clients toggles and the scroller, then loads every user of the signed-in user's
 * company. OnGotAllData drops existing contributors and splits the rest into a team list and a
 * client list; the toggles choose which list the scroller shows. Invite appends the picked users
 * to the caller's list and to the project, then saves the project. On success it posts a chat
 * message per new member, runs the update callback and closes. On failure both additions are
 * undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;
using Cysharp.Threading.Tasks;

namespace Desktop
{
    public class DesktopProjectInviteContributorPanel : MonoBehaviour
    {
        [SerializeField] 
        private Canvas canvas;
        
        [SerializeField] 
        private Button closeButton;

        [SerializeField] 
        private Button inviteButton;

        [SerializeField] 
        private Toggle teamToggle;

        [SerializeField] 
        private Toggle clientsToggle;
        
        [SerializeField] 
        private TMPro.TextMeshProUGUI noUsersLabel;
        
        [SerializeField] 
        private ContributorScrollerController scrollerController;

        [SerializeField] 
        private CheckOnOutsideClick outSideClickChecker;

        private Project _project;
        private List<string> _selectedContributors = new();
        private List<User> _companyUsers = new();
        private List<User> _clientsList = new();
        private List<User> _teamList = new();
        /// <summary>
        /// The list passed in by the caller. Invite adds the new users to it in place, so the
        /// caller sees them after the update callback runs.
        /// </summary>
        private List<User> _contributors;
        /// <summary>
        /// Which list ShowList displays; Open resets it to the team list each time.
        /// </summary>
        private User.UserTypes _contributorsType;
        private bool _failedToGetData;
        private DesktopStateMachine _sm;
        private Action _onContributorsUpdate;
        
        public void Open(Project project, List<User> contributors, Action onContributorsUpdate)
        {
            _sm = DesktopStateMachine.Instance;
            _project = project;
            _contributors = contributors;
            _onContributorsUpdate = onContributorsUpdate;
            _contributorsType = User.UserTypes.Salesperson;
            _failedToGetData = false;
            noUsersLabel.gameObject.SetActive(false);
            
            canvas.enabled = true;
            closeButton.onClick.AddListener(Close);
            inviteButton.onClick.AddListener(Invite);
            outSideClickChecker.AddListener(Close);
            
            teamToggle.onValueChanged.AddListener(OnSelectTeam);
            clientsToggle.onValueChanged.AddListener(OnSelectClients);
            // Re-enabled on every open because OnGotAllData can disable it.
            clientsToggle.interactable = true;

            scrollerController.SetSelectDelegate(OnContributorSelected);
            scrollerController.SetListForInvite();
            
            GetAllRequiredData();
        }

        public void Close()
        {
            canvas.enabled = false;
            closeButton.onClick.RemoveListener(Close);
            inviteButton.onClick.RemoveListener(Invite);
            teamToggle.onValueChanged.RemoveListener(OnSelectTeam);
            clientsToggle.onValueChanged.RemoveListener(OnSelectClients);
            outSideClickChecker.RemoveListener(Close);

            _project = null;
            _contributors = null;
            _selectedContributors.Clear();
            _companyUsers.Clear();
            _teamList.Clear();
            _clientsList.Clear();
        }

        private void GetAllRequiredData()
        {
            AppManager.SetLoadingScreen(true);
            
            _selectedContributors = new();
            
            var getCompaniesTask = new User();
            // A single query loads all users whose CompanyId matches the signed-in user's company.
            // Its result replaces _companyUsers in OnGotUsers.
            UniTaskUtility.AddToList(getCompaniesTask.GetAllWithTask<User>(OnGotUsers, OnFailure, queryValues: new()
            {
                { nameof(User.CompanyId), _sm.AuthManager.User.CompanyId}
            }));

            UniTaskUtility.WaitAllInParallel(_sm, OnGotAllData).Forget();
        }

        private void OnGotUsers(List<User> users)
        {
            _companyUsers = users;
        }

        private void OnFailure(string error)
        {
            _failedToGetData = true;
        }

        private void OnGotAllData()
        {
            AppManager.SetLoadingScreen(false);

            if (_failedToGetData)
            {
                Close();
                return;
            }

            // Current contributors are removed first, so neither list can offer someone already on
            // the project. Later, Invite looks up the picked ids in this filtered list.
            _companyUsers = _companyUsers.Where(user => !_project.Contributors.Contains(user.Id)).ToList();
            _teamList = _companyUsers.Where(user => user.UserType == User.UserTypes.Salesperson).ToList();
            _clientsList = _companyUsers.Where(ClientRule).ToList();
            
            ShowList(_contributorsType);

            User user = _sm.AuthManager.User;
            // An admin who is not a contributor of this project cannot switch to the clients list.
            if (user.UserRole == User.UserRoles.Admin &&
                !_project.Contributors.Contains(user.Id)) clientsToggle.interactable = false;
        }

        /// <summary>
        /// Admins see every customer of the company. Other users see only customers whose
        /// AssociatedUserId equals their own id.
        /// </summary>
        private bool ClientRule(User user)
        {
            if (_sm.AuthManager.User.UserRole == User.UserRoles.Admin) return user.UserType == User.UserTypes.Customer;
		    return user.UserType == User.UserTypes.Customer && user.AssociatedUserId.Equals(_sm.AuthManager.User.Id);
        }

        private void ShowList(User.UserTypes userType)
        {
            List<User> users = userType == User.UserTypes.Customer ? _clientsList : _teamList;
            // The selected ids are passed along with whichever list is shown. Selections live in
            // one shared list, so ids ticked in one tab stay selected after switching tabs.
            scrollerController.SetListForInvite(users, _selectedContributors);
            noUsersLabel.gameObject.SetActive(users == null || users.Count < 1);
        }

        private void OnContributorSelected(string userId, bool selected)
        {
            if (selected && !_selectedContributors.Contains(userId))
            {
                _selectedContributors.Add(userId);
            }
            else if (!selected && _selectedContributors.Contains(userId))
            {
                _selectedContributors.Remove(userId);
            }
        }

        private void OnSelectTeam(bool isOn)
        {
            // Only the change to on switches the list; the off event of the other toggle is
            // ignored.
            if (isOn == false) return;
            
            _contributorsType = User.UserTypes.Salesperson;
            ShowList(_contributorsType);
        }
        
        private void OnSelectClients(bool isOn)
        {
            if (isOn == false) return;
            
            _contributorsType = User.UserTypes.Customer;
            ShowList(_contributorsType);
        }

        private void Invite()
        {
            if (_selectedContributors.Count < 1)
            {
                _sm.Popup_ErrorMessagePopup.Display("Please, select new contributor to invite", 3);
                return;
            }

            // Ids picked in either tab are resolved against _companyUsers, which holds both team
            // members and clients after filtering.
            List<User> newContributors = _companyUsers.Where(x => _selectedContributors.Contains(x.Id)).ToList();
            _contributors.AddRange(newContributors);
            _project.Contributors.AddRange(_selectedContributors);
            
            _project.AddOrUpdateDb(() =>
            {
                SentServiceMessages();
                OnProjectUpdate();
            }, (string error) =>
            {
                // On a failed save, the users and ids added above are removed again. Because
                // picked users were never contributors, this restores both lists to their earlier
                // content.
                _contributors.RemoveAll(newContributors.Contains);
                _project.Contributors.RemoveAll(_selectedContributors.Contains);
            });
        }
        
        private void OnProjectUpdate()
        {
            AppManager.SetLoadingScreen(false);
            _onContributorsUpdate?.Invoke();
            Close();
        }

        /// <summary>
        /// Posts one text message per picked id to the project, naming the new member. Ids with no
        /// matching company user are skipped, and each message is saved without waiting for its
        /// result.
        /// </summary>
        private void SentServiceMessages()
        {
            foreach (var newContributor in _selectedContributors)
            {
                User newUser = _companyUsers.FirstOrDefault(x => x.Id.Equals(newContributor));
                if (newUser != null)
                {
                    var message = new Message($"<b>{newUser.FullNameOrEmail}</b> was added to this project. Say hi!", MessageCategory.Text,
                        newUser.CompanyId, _project.Id);

                    message.AddOrUpdateDb();
                }
            }
        }
    }
}
