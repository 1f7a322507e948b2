/*
 * Shows the details of one shared file through a chain of fetches: the shared file by the id
 * passed on entry, then its project when it names one, then the user in the file's OwnerId. Each
 * success callback starts the next fetch. Only the last one, OnGetCreator, hides the loading
 * screen and calls Display to fill the labels from the fetched fields. A missing record shows an
 * error popup and goes back. A failed fetch goes back with no message. Clear nulls the fetched
 * records so a later visit starts empty.
 */
using System;
using System.Globalization;
using App;
using UnityEngine;
using Aldalix.FiniteStateMachine;

public class ProjectOverviewFileInfoState : State
{
    // SM
    private AppStateMachine _sm;

    // VARIABLES
    private SharedFile _sharedFile;
    /// <summary>
    /// Stays null for files with no ProjectId, since that branch skips the project fetch; Display
    /// then shows an empty project name.
    /// </summary>
    private Project _project;
    private User _creator;
    private string _sharedFileId;

    public ProjectOverviewFileInfoState(AppStateMachine stateMachine) : base("ProjectOverviewFileInfoState",
        stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // The `as` cast yields null for a non-string value instead of throwing; Validate checks
        // the same condition.
        _sharedFileId = parameters[0] as string;

        _sm.ProjectFileInfo_Canvas.enabled = true;
        // Added on every Enter and removed in Exit, so repeated visits do not stack back handlers.
        _sm.ProjectFileInfo_Button_Back.onClick.AddListener(OnButtonBackClicked);
        GetSharedFile(_sharedFileId);
    }

    public override void Exit()
    {
        base.Exit();

        _sm.ProjectFileInfo_Canvas.enabled = false;
        _sm.ProjectFileInfo_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
    }

    public override bool Validate()
    {
        return parameters.Length > 0 && parameters[0] is String;
    }

    public override void Display()
    {
        base.Display();

        _sm.ProjectFileInfo_Label_ProjectName.text = _project == null ? "" : _project.Name;
        _sm.ProjectFileInfo_Label_Creator.text = _creator == null ? "" : _creator.FullNameOrEmail;
        _sm.ProjectFileInfo_Label_FileName.text = _sharedFile == null ? "" : _sharedFile.GenericFile.FileDisplayName;
        // Converts to the current user's local time, then formats with the invariant culture, so
        // the date is month-first with two-digit month and day whatever the device locale.
        _sm.ProjectFileInfo_Label_CreationDate.text = _sharedFile == null
            ? ""
            : _sharedFile.GetTimestampDateTime(_sm.AuthManager.User).ToLocalTime(_sm.AuthManager.User)
                .ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        _sm.ProjectFileInfo_Label_Source.text = DefineSource();
    }

    public override void Clear()
    {
        _project = null;
        _creator = null;
        _sharedFile = null;
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    /// <summary>
    /// The error text is ignored. A failure at any of the three fetch steps simply returns to the
    /// previous state.
    /// </summary>
    private void OnGetFailure(string error)
    {
        _sm.Back();
    }

    private void GetSharedFile(string sharedFileId)
    {
        // The loading screen turned on here stays on through the optional project fetch; only
        // OnGetCreator turns it off.
        AppManager.SetLoadingScreen(true);
        SharedFile sharedFile = new SharedFile(sharedFileId);
        _sm.StartCoroutine(sharedFile.GetWithTask<SharedFile>(OnGetSharedSuccess, OnGetFailure));
    }

    private void OnGetSharedSuccess(SharedFile file)
    {
        _sharedFile = file;

        // A null result counts as "not found". It differs from OnGetFailure, which handles a
        // failed request.
        if (_sharedFile == null)
        {
            string error = "Could not find the specified shared file";
            _sm.Popup_ErrorMessagePopup.Display(error);
            Debug.LogError(error);

            _sm.Back();
            return;
        }

        // A blank or whitespace ProjectId skips the project step and goes straight to the creator.
        if (!string.IsNullOrWhiteSpace(_sharedFile.ProjectId))
        {
            // with project
            GetProject(_sharedFile.ProjectId);
        }
        else
        {
            // without project
            GetCreator(_sharedFile.OwnerId);
        }
    }

    private void GetProject(string projectId)
    {
        AppManager.SetLoadingScreen(true);
        Project project = new Project(projectId);
        _sm.StartCoroutine(project.GetWithTask<Project>(OnGetProjectSuccess, OnGetFailure));
    }

    private void OnGetProjectSuccess(Project project)
    {
        _project = project;

        if (_project == null)
        {
            string error = "Could not find the specified project";
            _sm.Popup_ErrorMessagePopup.Display(error);
            Debug.LogError(error);

            _sm.Back();
            return;
        }

        // The creator shown is the file's owner, not the project's creator.
        GetCreator(_sharedFile.OwnerId);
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

    /// <summary>
    /// Returns the source label. A non-blank ProjectId wins outright; otherwise both ids must be
    /// present for chat. Example: ProjectId "", OwnerId "u1", CollaboratorId "u2" gives "Sent via
    /// Chat"; with CollaboratorId blank it gives "Self uploaded".
    /// </summary>
    private string DefineSource()
    {
        if (_sharedFile == null)
        {
            return "";
        }

        bool hasProjectId = !string.IsNullOrWhiteSpace(_sharedFile.ProjectId);
        bool hasOwnerId = !string.IsNullOrWhiteSpace(_sharedFile.OwnerId);
        bool hasCollaboratorId = !string.IsNullOrWhiteSpace(_sharedFile.CollaboratorId);

        if (hasProjectId)
        {
            return "Project";
        }
        else
        {
            if (hasOwnerId && hasCollaboratorId)
            {
                return "Sent via Chat";
            }
            else
            {
                return "Self uploaded";
            }
        }
    }
}
