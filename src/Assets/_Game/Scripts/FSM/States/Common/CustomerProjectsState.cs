/*
 * Shows the signed-in customer's projects in a scrolling list, with a filter panel that selects
 * active projects, archived projects or both. On Enter it runs two project queries in parallel and
 * waits for both before building the list: one by customer and company, and one by company and
 * contributor. Projects from the first query are patched in place before display: the user and
 * their associated user become contributors and the creator id is filled in. Patched projects are
 * saved and then merged into the second list. Filtering reads the toggles when results arrive, and
 * Apply re-runs the whole fetch. A failure in either query sends the state machine back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine.Events;
using UnityEngine.UI;
using Aldalix;
using App;

public class CustomerProjectsState : CustomerMainState
{
    private AppStateMachine _sm;
    /// <summary>
    /// Set by either query's failure callback and checked only once both queries have ended; it is
    /// reset in Enter and nowhere else.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// Results of the query keyed by CustomerId; these get contributor and creator fields filled in
    /// before being merged.
    /// </summary>
    private List<Project> _oldStyleProjects = new List<Project>();
    /// <summary>
    /// Results of the Contributors query; after a merge it also holds the old-style projects, and
    /// it is the list that gets filtered for display.
    /// </summary>
    private List<Project> _newStyleProjects = new List<Project>();
    /// <summary>
    /// The filtered list currently handed to the scroller.
    /// </summary>
    private List<Project> _projects = new List<Project>();
    // List of currently applied toggle filters. 0: active, 1: archived
    private readonly bool[] _appliedFilters = new bool[] { true, false };

    public CustomerProjectsState(AppStateMachine stateMachine) : base ("CustomerProjectsState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
        _loadFailed = false;
        // The empty-state object is hidden and the list cleared before loading, so rows from a
        // previous visit don't show while the loading screen is up.
        _sm.CustomerViewsProjects_NoProjectObject.SetActive(false);
        _sm.CustomerViewsProjects_Scroller_Controller.SetList(null);
        _sm.CustomerViewsProjects_Canvas.enabled = true;
        _sm.CustomerViewsMain_Canvas_ProjectsSelected.enabled = true;
        _sm.CustomerViewsMain_Image_ProjectsUnselected.enabled = false;
        // Every listener added here is removed in Exit; a UnityEvent accepts the same delegate
        // more than once, so without that removal each re-entry would run the handler again.
        _sm.CustomerViewsProjects_Button_CreateNewProject.onClick.AddListener(OnButtonCreateNewProjectClicked);
        _sm.CustomerViewsProjects_Button_Filters.onClick.AddListener(OnButtonFiltersClicked);
        _sm.ProjectsFilterPanel_Button_ResetAll.onClick.AddListener(OnButtonResetAllClicked);
        _sm.ProjectsFilterPanel_Button_FilterCancel.onClick.AddListener(OnButtonFilterCancelClicked);
        _sm.ProjectsFilterPanel_Button_Apply.onClick.AddListener(OnButtonApplyClicked);
        _sm.ProjectsFilterPanel_Toggle_Active.onValueChanged.AddListener(OnToggleValueChanged);
        _sm.ProjectsFilterPanel_Toggle_Archived.onValueChanged.AddListener(OnToggleValueChanged);
        GetProjects();
    }

    public override void Exit()
    {
        // Halts the UniTaskUtility run tied to the state machine before the lists and listeners
        // are torn down.
        UniTaskUtility.StopRun(_sm);
        base.Exit();
        _newStyleProjects.Clear();
        _oldStyleProjects.Clear();
        _sm.CustomerViewsProjects_Scroller_Controller.SetList(null);
        _sm.CustomerViewsProjects_Canvas.enabled = false;
        _sm.CustomerViewsMain_Canvas_ProjectsSelected.enabled = false;
        _sm.CustomerViewsMain_Image_ProjectsUnselected.enabled = true;
        _sm.CustomerViewsProjects_Button_CreateNewProject.onClick.RemoveListener(OnButtonCreateNewProjectClicked);
        _sm.CustomerViewsProjects_Button_Filters.onClick.RemoveListener(OnButtonFiltersClicked);
        _sm.ProjectsFilterPanel_Button_ResetAll.onClick.RemoveListener(OnButtonResetAllClicked);
        _sm.ProjectsFilterPanel_Button_FilterCancel.onClick.RemoveListener(OnButtonFilterCancelClicked);
        _sm.ProjectsFilterPanel_Button_Apply.onClick.RemoveListener(OnButtonApplyClicked);
        _sm.ProjectsFilterPanel_Toggle_Active.onValueChanged.RemoveListener(OnToggleValueChanged);
        _sm.ProjectsFilterPanel_Toggle_Archived.onValueChanged.RemoveListener(OnToggleValueChanged);
    }

    private void OnButtonCreateNewProjectClicked()
    {
        _sm.ChangeState(_sm.customerProductsListState);
    }

    /// <summary>
    /// Shows the loading screen, queues both queries in UniTaskUtility's list and waits for them
    /// together. Each success callback replaces its own list, so results from an earlier fetch are
    /// overwritten rather than appended to.
    /// </summary>
    private void GetProjects()
    {
        AppManager.SetLoadingScreen(true);
        var projectsOld = new Project();
        UniTaskUtility.AddToList(projectsOld.GetAllWithTask<Project>(OnOldStyleProjectsGotSuccess, OnGetAllProjectsFailure,
            new Dictionary<string, string>
            {
                { "CustomerId", _sm.AuthManager.User.Id },
                { "CompanyId", _sm.AuthManager.User.CompanyId },
            }));
        // The second dictionary carries the user id under Contributors, so this query selects by
        // company and contributor instead of by customer.
        UniTaskUtility.AddToList(projectsOld.GetAllWithTask<Project>(OnNewStyleProjectsGotSuccess, OnGetAllProjectsFailure,
            new Dictionary<string, string>
            {
                { "CompanyId", _sm.AuthManager.User.CompanyId },
            },
            new Dictionary<string, string>()
            {
                { "Contributors", _sm.AuthManager.User.Id },
            }));
        // Forget lets the wait run without being awaited; OnAllProjectsReceived is the
        // continuation once both queries have ended.
        UniTaskUtility.WaitAllInParallel(_sm, OnAllProjectsReceived).Forget();
    }

    private void OnOldStyleProjectsGotSuccess(List<Project> projects)
    {
        _oldStyleProjects = projects;
    }

    private void OnNewStyleProjectsGotSuccess(List<Project> projects)
    {
        _newStyleProjects = projects;
    }

    private void OnAllProjectsReceived()
    {
        // A failure takes priority over partial results: nothing is shown and the state goes back.
        if (_loadFailed)
        {
            _sm.Back();
            return;
        }
        // When the first query returned anything, display waits for conversion and merging;
        // otherwise the second list is shown as it is.
        if (_oldStyleProjects.Count > 0)
        {
            ConvertToNewStyleProjects(_oldStyleProjects, MergeProjectLists);
            return;
        }
        ShowProjectList();
    }

    private void ShowProjectList()
    {
        _projects = GetFilteredList(_newStyleProjects);
        AppManager.SetLoadingScreen(false);
        _sm.CustomerViewsProjects_Scroller_Controller.SetList(_projects);
        // Example: with Active on and Archived off, three projects of which one is archived give
        // two rows, and the empty-state object stays hidden; zero rows would show it.
        _sm.CustomerViewsProjects_NoProjectObject.SetActive(_projects.Count < 1);
    }

    /// <summary>
    /// Waits one frame, then patches each old-style project in place. Example: a project with no
    /// contributors and an empty CreatorId gets the user id and the associated user id added, takes
    /// its CustomerId as CreatorId, has CustomerId cleared, and is queued for saving. Only changed
    /// projects are saved.
    /// </summary>
    private IEnumerator ConvertToNewStyleProjectsCor(List<Project> projects, System.Action afterCheckAction)
    {
        yield return null;
        var projectUpdated = false;
        foreach (var project in projects)
        {
            var wasProjectUpdated = false;
            if (!project.Contributors.Contains(_sm.AuthManager.User.Id))
            {
                wasProjectUpdated = true;
                project.Contributors.Add(_sm.AuthManager.User.Id);
            }
            if (!project.Contributors.Contains(_sm.AuthManager.User.AssociatedUserId))
            {
                wasProjectUpdated = true;
                project.Contributors.Add(_sm.AuthManager.User.AssociatedUserId);
            }
            if (string.IsNullOrEmpty(project.CreatorId))
            {
                wasProjectUpdated = true;
                project.CreatorId = project.CustomerId;
                project.CustomerId = string.Empty;
            }
            if (wasProjectUpdated)
            {
                projectUpdated = true;
                UniTaskUtility.AddToList(project.AddOrUpdateDbWithTask());
            }
        }
        // If nothing changed, afterCheckAction runs at once; otherwise it waits for the saves
        // queued on the same UniTaskUtility list.
        if (projectUpdated)
        {
            UniTaskUtility.WaitAllInParallel(_sm, afterCheckAction).Forget();
        }
        else
        {
            afterCheckAction();
        }
    }

    private void ConvertToNewStyleProjects(List<Project> projects, System.Action afterCheckAction)
    {
        _sm.StartCoroutine(ConvertToNewStyleProjectsCor(projects, afterCheckAction));
    }

    private void MergeProjectLists()
    {
        _sm.StartCoroutine(MergeProjectsCor());
    }

    /// <summary>
    /// Waits a frame, then appends old-style projects not already in the new list. List.Contains
    /// uses Project's equality, which keeps a project matched by both queries from appearing twice.
    /// </summary>
    private IEnumerator MergeProjectsCor()
    {
        yield return null;
        foreach (var project in _oldStyleProjects)
        {
            if (!_newStyleProjects.Contains(project))
            {
                _newStyleProjects.Add(project);
            }
        }
        ShowProjectList();
    }

    /// <summary>
    /// Reads the toggles live rather than _appliedFilters. With both on, the input list itself is
    /// returned, not a copy. With Active off, only archived projects are returned; otherwise only
    /// non-archived ones. Both off would also give archived only, but OnToggleValueChanged disables
    /// Apply in that case.
    /// </summary>
    private List<Project> GetFilteredList(List<Project> projectList)
    {
        if (_sm.ProjectsFilterPanel_Toggle_Active.isOn && _sm.ProjectsFilterPanel_Toggle_Archived.isOn)
            return projectList;
        if (!_sm.ProjectsFilterPanel_Toggle_Active.isOn)
            return projectList.Where((p) => p.IsArchived).ToList();
        return projectList.Where((p) => !p.IsArchived).ToList();
    }

    private void OnButtonFiltersClicked()
    {
        // The filter panel and the list swap visibility; Apply and Cancel swap them back.
        _sm.ProjectsFilterPanel_Canvas.enabled = true;
        _sm.CustomerViewsProjects_Canvas.enabled = false;
    }

    private void OnToggleValueChanged(bool isOn)
    {
        // Apply is usable only while at least one toggle is on.
        _sm.ProjectsFilterPanel_Button_Apply.interactable = _sm.ProjectsFilterPanel_Toggle_Active.isOn || _sm.ProjectsFilterPanel_Toggle_Archived.isOn;
    }

    /// <summary>
    /// Refetches from the server rather than refiltering the cached lists; the toggles are read
    /// when the results arrive. They are recorded here so that Cancel can return to them.
    /// </summary>
    private void OnButtonApplyClicked()
    {
        GetProjects();
        _sm.ProjectsFilterPanel_Canvas.enabled = false;
        _sm.CustomerViewsProjects_Canvas.enabled = true;
        _appliedFilters[0] = _sm.ProjectsFilterPanel_Toggle_Active.isOn;
        _appliedFilters[1] = _sm.ProjectsFilterPanel_Toggle_Archived.isOn;
    }

    private void OnButtonResetAllClicked()
    {
        // Archived is cleared silently and Active is set with notification, so if Active changes,
        // OnToggleValueChanged runs with the final state and re-enables Apply.
        _sm.ProjectsFilterPanel_Toggle_Archived.SetIsOnWithoutNotify(false);
        _sm.ProjectsFilterPanel_Toggle_Active.isOn = true;
        OnButtonApplyClicked();
    }

    private void OnButtonFilterCancelClicked()
    {
        // Active is restored silently and Archived with notification, so the Apply check runs only
        // after both toggles hold their restored values.
        _sm.ProjectsFilterPanel_Toggle_Active.SetIsOnWithoutNotify(_appliedFilters[0]);
        _sm.ProjectsFilterPanel_Toggle_Archived.isOn = _appliedFilters[1];
        _sm.ProjectsFilterPanel_Canvas.enabled = false;
        _sm.CustomerViewsProjects_Canvas.enabled = true;
    }

    /// <summary>
    /// Only records the failure; going back happens in OnAllProjectsReceived once both queries have
    /// ended.
    /// </summary>
    private void OnGetAllProjectsFailure(string error)
    {
        _loadFailed = true;
    }
}
