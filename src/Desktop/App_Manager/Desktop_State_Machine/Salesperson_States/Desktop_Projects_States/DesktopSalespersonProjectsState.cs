/*
 * Lists the projects of the salesperson's company in which the user is a contributor, filtered by
 * the Active and Archived toggles. Every fetch is stamped with a request number, and responses
 * whose number is no longer current are ignored; Exit also advances the number, so replies
 * arriving after leaving the screen change nothing. Each toggle change refetches from the backend,
 * and filtering by the archived flag is done on the client.
 */
using App;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace Desktop {

    public class DesktopSalespersonProjectsState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Incremented on every fetch and on Exit. For example, two quick toggles start requests 1
        /// and 2; if request 1 answers last, its result is dropped.
        /// </summary>
        private int _requestId;

        Project _dummyProject = new Project();
        private List<Project> _projects = new List<Project>();
        readonly bool[] appliedFilters = new bool[2] { true, false};

        public DesktopSalespersonProjectsState(DesktopStateMachine stateMachine) : base("DesktopSalespersonProjectsState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.SideMenu.ShowMenu();

            // Both empty-state panels are hidden and the list cleared, so content from an earlier
            // visit does not show while the new fetch runs.
            _sm.SalespersonViewsProjects_NoProjectsPanel.SetActive(false);
            _sm.SalespersonViewsProjects_NoResultsPanel.SetActive(false);
            _sm.SalespersonViewsProjects_Scroller_Controller.SetList(null);
            _sm.SalespersonViewsProjects_Canvas.enabled = true;

            
            _sm.SalespersonViewsProjects_Button_CreateNewProject.onClick.AddListener(OnButtonCreateNewProjectClicked);
            _sm.SalespersonViewsProjects_Toggle_ActiveProjects.onValueChanged.AddListener(OnToggleValueChanged);
            _sm.SalespersonViewsProjects_Toggle_ArchivedProjects.onValueChanged.AddListener(OnToggleValueChanged);

            GetProjects();
        }

        public override void Exit()
        {
            base.Exit();
            // Invalidates any fetch still in flight so its callbacks return early.
            _requestId++;
            _sm.SalespersonViewsProjects_Scroller_Controller.SetList(null);
            _sm.SalespersonViewsProjects_Canvas.enabled = false;

            _sm.SalespersonViewsProjects_Button_CreateNewProject.onClick.RemoveListener(OnButtonCreateNewProjectClicked);
            _sm.SalespersonViewsProjects_Toggle_ActiveProjects.onValueChanged.RemoveListener(OnToggleValueChanged);
            _sm.SalespersonViewsProjects_Toggle_ArchivedProjects.onValueChanged.RemoveListener(OnToggleValueChanged);
        }

        void OnButtonCreateNewProjectClicked()
        {           
            _sm.ChangeState(_sm.salespersonProductsListState);
        }

        void GetProjects()
        {
            AppManager.SetLoadingScreen(true);

            // The pre-increment stores the new number both in the field and in a local that the
            // callbacks capture.
            int requestId = ++this._requestId;
            _sm.StartCoroutine(_dummyProject.GetAllWithTask((projects) =>
            {
                OnGetAllProjectsSuccess(requestId, projects);
            },
            (error) =>
            {
                OnGetAllProjectsFailure(requestId, error);
            },
            new Dictionary<string, string> { { nameof(Project.CompanyId), _sm.AuthManager.User.CompanyId } },
            new Dictionary<string, string> { { nameof(Project.Contributors), _sm.AuthManager.User.Id } },
            hideLoadingScreen: true));
        }

        void OnGetAllProjectsSuccess(int requestId, List<Project> projects)
        {
            if (requestId != _requestId)
            {
                return;
            }

            AppManager.SetLoadingScreen(false);

            // An empty server result shows the no-projects panel, which is distinct from the
            // no-results panel used when filtering leaves nothing.
            if (projects.Count < 1)
            {
                _sm.SalespersonViewsProjects_NoProjectsPanel.SetActive(true);
                _sm.SalespersonViewsProjects_Scroller_Controller.SetList(projects);
                return;
            }

            _projects = GetFilteredList(projects);
            _sm.SalespersonViewsProjects_NoResultsPanel.SetActive(_projects.Count < 1);
            _sm.SalespersonViewsProjects_Scroller_Controller.SetList(_projects);
        }

        /// <summary>
        /// Both toggles on returns the full list, both off returns an empty list, Archived only
        /// keeps projects with IsArchived set, and Active only keeps the rest. For example, three
        /// projects with one archived and only Active on give two.
        /// </summary>
        List<Project> GetFilteredList(List<Project> projectList)
        {
            if (_sm.SalespersonViewsProjects_Toggle_ActiveProjects.isOn && _sm.SalespersonViewsProjects_Toggle_ArchivedProjects.isOn) return projectList;

            if(!_sm.SalespersonViewsProjects_Toggle_ActiveProjects.isOn && !_sm.SalespersonViewsProjects_Toggle_ArchivedProjects.isOn) return new List<Project>();

            if (!_sm.SalespersonViewsProjects_Toggle_ActiveProjects.isOn)
            {
                return projectList.Where(p => p.IsArchived).ToList();
            }

            return projectList.Where(p => !p.IsArchived).ToList();
        }

        void OnToggleValueChanged(bool isOn)
        {
            // The list is refetched on every toggle change; the stored _projects are not
            // refiltered.
            GetProjects();

            appliedFilters[0] = _sm.SalespersonViewsProjects_Toggle_ActiveProjects.isOn;
            appliedFilters[1] = _sm.SalespersonViewsProjects_Toggle_ArchivedProjects.isOn;
        }

        void OnGetAllProjectsFailure(int requestId, string error)
        {
            if (requestId != _requestId)
            {
                return;
            }

            AppManager.SetLoadingScreen(false);
            // A failed load shows the no-results panel, and the list stays as it was cleared in
            // Enter.
            _sm.SalespersonViewsProjects_NoResultsPanel.SetActive(true);
        }
    }

}
