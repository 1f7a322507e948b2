/*
 * Shows a project's info screen: name, creator, goal and creation date. Enter fetches the project
 * by the id passed in. On success it fetches the creator user, and that callback hides the loading
 * screen and calls Display. A missing project shows an error popup and goes back. A failed fetch
 * of either record goes back without a message.
 */
using System;
using System.Globalization;
using App;
using UnityEngine;
using Aldalix.FiniteStateMachine;

public class ProjectOverviewInfoState : State
{
    // SM
    private AppStateMachine _sm;

    // VARIABLES
    private Project _project;
    private User _creator;
    private string _projectId;

    public ProjectOverviewInfoState(AppStateMachine stateMachine) : base("ProjectOverviewInfoState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _projectId = parameters[0] as string;

        _sm.ProjectInfo_Canvas.enabled = true;
        _sm.ProjectInfo_Button_Back.onClick.AddListener(OnButtonBackClicked);
        GetProject(_projectId);
    }

    public override void Exit()
    {
        base.Exit();

        _sm.ProjectInfo_Canvas.enabled = false;
        _sm.ProjectInfo_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
    }

    public override bool Validate()
    {
        return parameters.Length > 0 && parameters[0] is String;
    }

    public override void Display()
    {
        base.Display();

        _sm.ProjectInfo_Label_ProjectName.text = _project == null ? "" : _project.Name;
        _sm.ProjectInfo_Label_Creator.text = _creator == null ? "" : _creator.FullNameOrEmail;
        // The goal label is the project's ProjectCta rendered through ToSpacedString.
        _sm.ProjectInfo_Label_Goal.text = _project == null ? "" : _project.ProjectCta.ToSpacedString();
        // Same conversion as the file info screen: the user's local time, formatted month-first
        // with the invariant culture.
        _sm.ProjectInfo_Label_CreationDate.text = _project == null
            ? ""
            : _project.GetTimestampDateTime(_sm.AuthManager.User).ToLocalTime(_sm.AuthManager.User)
                .ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// _projectId is not reset here; Enter overwrites it on the next visit.
    /// </summary>
    public override void Clear()
    {
        _project = null;
        _creator = null;
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnGetFailure(string error)
    {
        _sm.Back();
    }

    private void GetProject(string projectId)
    {
        AppManager.SetLoadingScreen(true);
        Project project = new Project(projectId);
        _sm.StartCoroutine(project.GetWithTask<Project>(OnGetProjectSuccess, OnGetFailure));
    }

    private void OnGetProjectSuccess(Project project)
    {
        // A null project counts as "not found", which differs from the OnGetFailure path.
        if (project != null)
        {
            _project = project;
            // Falls back to the customer when no creator is recorded. Example: CreatorId "" and
            // CustomerId "c7" fetches user "c7".
            string creatorId = string.IsNullOrWhiteSpace(project.CreatorId) ? project.CustomerId : project.CreatorId;
            GetCreator(creatorId);
        }
        else
        {
            string error = "Could not find the specified project";
            _sm.Popup_ErrorMessagePopup.Display(error);
            Debug.LogError(error);

            _sm.Back();
        }
    }

    private void GetCreator(string userId)
    {
        User creator = new User(userId);
        _sm.StartCoroutine(creator.GetWithTask<User>(OnGetCreator, OnGetFailure));
    }

    private void OnGetCreator(User creator)
    {
        AppManager.SetLoadingScreen(false);
        _creator = creator;
        Display();
    }
}
