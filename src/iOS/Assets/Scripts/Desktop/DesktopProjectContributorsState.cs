/*
 * Runs one step of a desktop project flow in which the user picks contributors of one user type,
 * salespeople or customers, for a project. Enter reads the project id and a flag from the state
 * parameters, sets up labels, progress visuals and button listeners, then loads the project and a
 * filtered user list in parallel. OnGotAllData fills the scroller once both loads finish, and
 * toggles from the scroller update _selectedContributors and _selectionCounter. Next and Previous
 * save the selection to the project, while Back deletes the project and returns to the projects
 * list. The salesperson step leads to the customer step, and the customer step leads to the
 * project overview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopProjectContributorsState : State
    {
        private DesktopStateMachine _sm;
        private Project _project;
        private User.UserTypes _contributorsType;
        /// <summary>
        /// Counts the selected contributors, not counting the signed-in user at load time. Next
        /// refuses to continue while it is below 1.
        /// </summary>
        private int _selectionCounter;

        private List<string> _selectedContributors = new List<string>();
        private List<User> _contributors = new List<User>();
        
        private string _projectId;

        public DesktopProjectContributorsState(DesktopStateMachine stateMachine) : base(
            "DesktopProjectContributorsState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            AppManager.SetLoadingScreen(true);

            _projectId = (string)parameters[0];
            // A true flag makes this the salesperson step. Validate has already checked both
            // casts.
            _contributorsType = (bool) parameters[1] ? User.UserTypes.Salesperson : User.UserTypes.Customer;
            
            _sm.SalespersonProjectContributors_Label_None.gameObject.SetActive(false);
            _sm.SalespersonProjectContributors_Label_None.text = _contributorsType == User.UserTypes.Customer
                ? "No clients yet"
                : "No colleagues yet";

            _sm.SalespersonProjectContributors_Label_Subtitle.text = _contributorsType == User.UserTypes.Customer
                ? "Add clients"
                : "Add colleagues";

            // The customer step shows a full bar and an empty divider, while the salesperson step
            // shows 0.8 and 0.2.
            _sm.SalespersonProjectContributors_Image_Divider.fillAmount = _contributorsType == User.UserTypes.Customer ? 0 : .2f;
            
            _sm.SalespersonProjectContributors_Image_ProgressBar.fillAmount = _contributorsType == User.UserTypes.Customer ? 1 : .8f;

            _sm.SideMenu.ShowMenu(true); // show or hide the side menu
            _sm.SalespersonProjectContributors_Canvas.enabled = true; // Turn on UI
            _sm.SalespersonProjectContributors_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonProjectContributors_Button_Next.onClick.AddListener(Next);
            _sm.SalespersonProjectContributors_Button_Skip.onClick.AddListener(Skip);
            _sm.SalespersonProjectContributors_Button_Previous.onClick.AddListener(OnPreviousStepButtonClicked);
            _sm.SalespersonProjectContributors_Scroller_Controller.SetSelectDelegate(OnContributorSelected);
            // The list is reset with nulls before loading starts. The real lists are passed in
            // OnGotAllData.
            _sm.SalespersonProjectContributors_Scroller_Controller.SetListForInvite(null, null);

            GetAllRequiredData(_contributorsType, _projectId);
        }

        public override void Exit()
        {
            // Pending loads are stopped before leaving. OnGotAllData and OnFailure also check the
            // current state before acting.
            UniTaskUtility.StopRun(_sm);
            
            base.Exit();
            _sm.SalespersonProjectContributors_Canvas.enabled = false;
            _sm.SalespersonProjectContributors_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonProjectContributors_Button_Next.onClick.RemoveListener(Next);
            _sm.SalespersonProjectContributors_Button_Skip.onClick.RemoveListener(Skip);
            _sm.SalespersonProjectContributors_Button_Previous.onClick.RemoveListener(OnPreviousStepButtonClicked);
        }

        /// <summary>
        /// Requires at least two parameters, a string project id first and a bool second, matching
        /// the casts in Enter.
        /// </summary>
        public override bool Validate() => (parameters.Length > 1 && parameters[1] is bool && parameters[0] is string);

        private void GetAllRequiredData(User.UserTypes contributorType, string projectId)
        {
            AppManager.SetLoadingScreen(true);
            
            Project project = new Project(projectId);
            User user = new User();
            
            // Both requests are queued and then awaited together at the end of this method. Each
            // success callback only stores its result, so OnGotAllData is where both results are
            // first used together.
            UniTaskUtility.AddToList(project.GetWithTask<Project>(OnGotProject, OnFailure));

            Dictionary<string, string> filter1 = new Dictionary<string, string>
            {
                {nameof(User.CompanyId), _sm.AuthManager.User.CompanyId},
                {nameof(User.UserType), Enum.GetName(typeof(User.UserTypes), contributorType)}
            };

            // A non-admin loading customers only sees customers whose AssociatedUserId matches
            // their own. Other lists are filtered by company and type only.
            if (contributorType == User.UserTypes.Customer && _sm.AuthManager.User.UserRole != User.UserRoles.Admin)
            {
                filter1.Add(nameof(User.AssociatedUserId), _sm.AuthManager.User.AssociatedUserId);
            }
            UniTaskUtility.AddToList(user.GetAllWithTask<User>(OnGotUsers, OnFailure, filter1));

            UniTaskUtility.WaitAllInParallel(_sm, OnGotAllData).Forget();
        }

        private void OnGotUsers(List<User> users)
        {
            _contributors = users;
        }

        private void OnFailure(string error)
        {
            // A failure while this state is still active leaves through the back path, which
            // deletes the project if it was loaded.
            if(_sm.GetCurrentState() != this) return;
            
            OnButtonBackClicked();
        }

        private void OnGotProject(Project project)
        {
            _project = project;
            // A copy is taken, so toggles do not change project.Contributors until one of the save
            // paths assigns the list.
            _selectedContributors = new List<string>(project.Contributors);
        }

        private void OnGotAllData()
        {
            if (_sm.GetCurrentState() != this) return;
            
            AppManager.SetLoadingScreen(false);
            
            // For example, if the contributors are [me, A, B] and all three are among the loaded
            // users, the counter is 2. Selected ids missing from the loaded users are not counted.
            _selectionCounter = _contributors.Where(c => _selectedContributors.Contains(c.Id) && !c.Id.Equals(_sm.AuthManager.User.Id)).ToList().Count;

            _sm.SalespersonProjectContributors_Scroller_Controller.SetListForInvite(_contributors, _selectedContributors);
            int minQualificationCount = _contributorsType == User.UserTypes.Salesperson ? 2 : 1;
            // For salespeople the "none" label shows when fewer than two users load, and for
            // customers when none load.
            _sm.SalespersonProjectContributors_Label_None.gameObject.SetActive(_contributors == null || _contributors.Count < minQualificationCount);
        }

        public override void Clear()
        {
            base.Clear();
            _project = null;
            _selectedContributors = null;
        }

        private void OnContributorSelected(string userId, bool selected)
        {
            // The guards keep the counter and the list in step, so a repeated select, or a
            // deselect of an id that is not in the list, changes nothing.
            if (selected && !_selectedContributors.Contains(userId))
            {
                _selectionCounter++;
                _selectedContributors.Add(userId);
            }
            else if(!selected && _selectedContributors.Contains(userId))
            {
                _selectionCounter--;
                _selectedContributors.Remove(userId);
            }
        }

        private void OnButtonBackClicked()
        {
            if (_project != null)
            {
                // Both success and failure of the delete lead to the projects list.
                _project.DeleteFromDb(GoToProjectsState, _ => { GoToProjectsState(); });
            }
            else
            {
                GoToProjectsState();
            }
        }

        private void OnPreviousStepButtonClicked()
        {
            // The working list itself is assigned, not a copy.
            _project.Contributors = _selectedContributors;
            if (_contributorsType == User.UserTypes.Salesperson)
            {
                _project.AddOrUpdateDb(_sm.Back);
            }
            else
            {
                _project.AddOrUpdateDb(() =>
                {
                    // To go back to the salespersonProjectContributorsState, clients will not see
                    _sm.GetHistory().Peek().parameters = new object[] {_projectId, true}; 
                    _sm.Back();
                });
            }
        }
        
        private void Next()
        {
            if (_selectionCounter < 1)
            {
                // The message is shown for 3 seconds.
                _sm.Popup_ErrorMessagePopup.Display("Please, add contributor or press SKIP", 3f);
                return;
            }
            GoToNextState(false);
        }

        private void Skip()
        {
            GoToNextState(true);
        }

        private void GoToNextState(bool skip)
        {
            bool toSalespersonCS = _contributorsType == User.UserTypes.Salesperson;
            State nextState =  toSalespersonCS ? _sm.salespersonProjectContributorsState : _sm.projectOverviewState;
            // The salesperson step passes false so the next entry is the customer step. The
            // overview takes only the id.
            object[] nextParams = toSalespersonCS ? new object[]{_projectId, false} : new object[] { _projectId };

            //To avoid projectContributorState to prevent going backwards.
            bool clearHistory = !toSalespersonCS;

            // Skipping moves on without saving the current selection.
            if (skip)
            {
                _sm.ChangeState(nextState, clearHistory, nextParams);
                return;
            }
            _project.Contributors = _selectedContributors;

            if (!toSalespersonCS)
            {
                // Messages are sent only after the customer step, and before the save completes.
                // Every id in Contributors gets one, including salespeople chosen earlier.
                SendServiceMessages();
            }
            
            _project.AddOrUpdateDb(() => { _sm.ChangeState(nextState, clearHistory, nextParams); });
        }

        private void SendServiceMessages()
        {
            // send message to all contributors in their group chat
            string projectId = _project.Id;
            // The id is copied to a local so each callback uses it.
            foreach (string contributorId in _project.Contributors)
            {
                User contributor = new User(contributorId);
                // Each contributor is fetched separately and the message is posted after the
                // fetch. No failure callback is given.
                _sm.StartCoroutine(contributor.GetWithTask<User>(user => { SendServiceMessageToGroupChat(user, projectId); }));
            }
        }

        private void SendServiceMessageToGroupChat(User user, string projectId)
        {
            // The invited user's name is wrapped in bold tags, and the message uses that user's
            // CompanyId.
            Message message = new Message("<b>" + user.FullNameOrEmail + "</b>" + " was invited to this project. Say hi!",
                MessageCategory.Text,
                user.CompanyId, projectId);
            message.AddOrUpdateDb();
        }

        private void GoToProjectsState()
        {
            // The projects state is entered without parameters.
            _sm.ChangeState(_sm.salespersonProjectsState);
        }
    }
}
