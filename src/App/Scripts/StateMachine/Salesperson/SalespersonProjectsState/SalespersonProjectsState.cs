/*
 * Lists the projects of the user's company that carry the user's id under Contributors, with an
 * Active/Archived filter panel. Enter wires the screen and filter-panel controls and starts the
 * fetch. On success, the list is filtered by the current toggles and shown, or the empty panel
 * appears instead. The filters button swaps to the panel's canvas. Apply fetches again and records
 * the toggles in appliedFilters, which Cancel restores. Exit unhooks the same listeners that Enter
 * adds.
 */
using App;
using static App.FirestoreCollection;
using Firebase.Firestore;
using System.Collections.Generic;
using System;
using System.Linq;

public class SalespersonProjectsState : Aldalix.FiniteStateMachine.State
{
    private AppStateMachine m_ASM;
    /// <summary>
    /// An empty instance used only to start the query in GetProjects.
    /// </summary>
    Project dummyProject = new Project();
    private List<Project> m_Projects = new List<Project>();
    /// <summary>
    /// The last applied toggle states, as [active, archived]. They start as active on and archived
    /// off, the same state that Reset All sets.
    /// </summary>
    readonly bool[] appliedFilters = new[] { true, false };

    public SalespersonProjectsState(AppStateMachine stateMachine) : base("SalespersonProjectsState", stateMachine)
    {
        m_ASM = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
        m_ASM.SalespersonViewsProjects_NoProjectsPanel.SetActive(false);
        m_ASM.SalespersonViewsProjects_Scroller_Controller.SetList(data: null);
        m_ASM.SalespersonViewsProjects_Canvas.enabled = true;
        m_ASM.SalespersonViewsProjects_Button_CreateNewProject.onClick.AddListener(OnButtonCreateNewProjectClicked);
        m_ASM.SalespersonViewsProjects_Button_BackButton.onClick.AddListener(OnBackButtonClicked);
        m_ASM.SalespersonViewsProjects_Button_Filters.onClick.AddListener(OnButtonFiltersClicked);
        m_ASM.ProjectsFilterPanel_Button_ResetAll.onClick.AddListener(OnButtonResetAllClicked);
        m_ASM.ProjectsFilterPanel_Button_FilterCancel.onClick.AddListener(OnButtonFilterCancelClicked);
        m_ASM.ProjectsFilterPanel_Button_Apply.onClick.AddListener(OnButtonApplyClicked);
        m_ASM.ProjectsFilterPanel_Toggle_Active.onValueChanged.AddListener(OnToggleValueChanged);
        m_ASM.ProjectsFilterPanel_Toggle_Archived.onValueChanged.AddListener(OnToggleValueChanged);
        GetProjects();
    }

    public override void Exit()
    {
        base.Exit();
        m_ASM.SalespersonViewsProjects_Scroller_Controller.SetList(data: null);
        m_ASM.SalespersonViewsProjects_Canvas.enabled = false;
        m_ASM.SalespersonViewsProjects_Button_CreateNewProject.onClick.RemoveListener(OnButtonCreateNewProjectClicked);
        m_ASM.SalespersonViewsProjects_Button_BackButton.onClick.RemoveListener(OnBackButtonClicked);
        m_ASM.SalespersonViewsProjects_Button_Filters.onClick.RemoveListener(OnButtonFiltersClicked);
        m_ASM.ProjectsFilterPanel_Button_ResetAll.onClick.RemoveListener(OnButtonResetAllClicked);
        m_ASM.ProjectsFilterPanel_Button_FilterCancel.onClick.RemoveListener(OnButtonFilterCancelClicked);
        m_ASM.ProjectsFilterPanel_Button_Apply.onClick.RemoveListener(OnButtonApplyClicked);
        m_ASM.ProjectsFilterPanel_Toggle_Active.onValueChanged.RemoveListener(OnToggleValueChanged);
        m_ASM.ProjectsFilterPanel_Toggle_Archived.onValueChanged.RemoveListener(OnToggleValueChanged);
    }

    private void OnButtonCreateNewProjectClicked()
    {
        m_ASM.ChangeState(m_ASM.salespersonProductsListState);
    }

    private void OnBackButtonClicked()
    {
        m_ASM.Back();
    }

    private void GetProjects()
    {
        AppManager.SetLoadingScreen(true);
        // The query filters on the company id and the user's id under Contributors, and may use
        // cached results.
        m_ASM.StartCoroutine(dummyProject.GetAllWithTask<Project>(OnGetAllProjectsSuccess, OnGetAllProjectsFailure,
            new Dictionary<string, string> { { "CompanyId", m_ASM.AuthManager.User.CompanyId } },
            new Dictionary<string, string> { { "Contributors", m_ASM.AuthManager.User.Id } },
            usingCache: true));
    }

    private void OnGetAllProjectsSuccess(List<Project> projects)
    {
        m_Projects = GetFilteredList(projects);
        AppManager.SetLoadingScreen(false);
        m_ASM.SalespersonViewsProjects_NoProjectsPanel.SetActive(m_Projects.Count < 1);
        m_ASM.SalespersonViewsProjects_Scroller_Controller.SetList(data: m_Projects);
    }

    private List<Project> GetFilteredList(List<Project> projectList)
    {
        // Both toggles on returns the whole list. Otherwise, Active off keeps only archived
        // projects, and Active on keeps only non-archived ones. For example, active on with
        // archived off shows unarchived projects.
        if (m_ASM.ProjectsFilterPanel_Toggle_Active.isOn && m_ASM.ProjectsFilterPanel_Toggle_Archived.isOn)
        {
            return projectList;
        }

        return !m_ASM.ProjectsFilterPanel_Toggle_Active.isOn
            ? projectList.Where(p => p.IsArchived).ToList()
            : projectList.Where(p => !p.IsArchived).ToList();
    }

    private void OnButtonFiltersClicked()
    {
        m_ASM.ProjectsFilterPanel_Canvas.enabled = true;
        m_ASM.SalespersonViewsProjects_Canvas.enabled = false;
    }

    private void OnToggleValueChanged(bool isOn)
    {
        // Apply is disabled when both toggles are off, so that combination can never be applied.
        m_ASM.ProjectsFilterPanel_Button_Apply.interactable = m_ASM.ProjectsFilterPanel_Toggle_Active.isOn ||
                                                              m_ASM.ProjectsFilterPanel_Toggle_Archived.isOn;
    }

    private void OnButtonApplyClicked()
    {
        // The filter is read from the toggles when the result arrives, not from appliedFilters.
        GetProjects();
        m_ASM.ProjectsFilterPanel_Canvas.enabled = false;
        m_ASM.SalespersonViewsProjects_Canvas.enabled = true;
        appliedFilters[0] = m_ASM.ProjectsFilterPanel_Toggle_Active.isOn;
        appliedFilters[1] = m_ASM.ProjectsFilterPanel_Toggle_Archived.isOn;
    }

    private void OnButtonResetAllClicked()
    {
        // Archived is set without notifying. Active is set through isOn, which notifies listeners
        // when its value changes and so refreshes Apply's interactable flag.
        m_ASM.ProjectsFilterPanel_Toggle_Archived.SetIsOnWithoutNotify(value: false);
        m_ASM.ProjectsFilterPanel_Toggle_Active.isOn = true;
        OnButtonApplyClicked();
    }

    private void OnButtonFilterCancelClicked()
    {
        // Restores the last applied toggles. Archived is set second, through isOn, so that Apply's
        // interactable flag can be recomputed when its value changes.
        m_ASM.ProjectsFilterPanel_Toggle_Active.SetIsOnWithoutNotify(appliedFilters[0]);
        m_ASM.ProjectsFilterPanel_Toggle_Archived.isOn = appliedFilters[1];
        m_ASM.ProjectsFilterPanel_Canvas.enabled = false;
        m_ASM.SalespersonViewsProjects_Canvas.enabled = true;
    }

    private void OnGetAllProjectsFailure(string error)
    {
        AppManager.SetLoadingScreen(false);
        // A failure empties the list but leaves the no-projects panel hidden.
        m_ASM.SalespersonViewsProjects_Scroller_Controller.SetList(data: null);
    }
}
