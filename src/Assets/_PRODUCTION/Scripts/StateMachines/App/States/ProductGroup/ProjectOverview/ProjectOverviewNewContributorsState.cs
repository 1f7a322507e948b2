/*
 * Lists a project's contributors. Enter blanks the name label and list, hides the add button and
 * fetches the project. GetContributors then queues one user fetch per contributor id and waits for
 * all of them in parallel. Each fetched user lands in the shared _contributors list. Once every
 * fetch finishes, DisplayContributors fills the scroller and shows the add button to salespeople
 * only. Exit stops any parallel run still pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using Cysharp.Threading.Tasks;
using Aldalix;
using UnityEngine;
using Aldalix.FiniteStateMachine;

public class ProjectOverviewNewContributorsState : State
{
    // SM
    private AppStateMachine _sm;

    // VARIABLES
    private Project _project;
    private string _projectId;
    /// <summary>
    /// Filled by the OnUserGot callbacks; cleared before each fetch round and in Clear.
    /// </summary>
    private List<User> _contributors = new List<User>();

    public ProjectOverviewNewContributorsState(AppStateMachine stateMachine) : base(
        "ProjectOverviewNewContributorsState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _projectId = parameters[0] as string;

        _sm.ProjectContributors_Label_ProjectName.text = "";
        _sm.ProjectContributors_Canvas.enabled = true;
        _sm.ProjectContributors_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.ProjectContributors_Button_AddСontributor.onClick.AddListener(AddContributor);
        // Called with nulls before loading; the real data is set in DisplayContributors.
        _sm.ProjectContributors_ScrollerController.SetList(null, null, null);
        _sm.ProjectContributors_Button_AddСontributor.gameObject.SetActive(false);

        GetProject();
    }

    public override void Exit()
    {
        // Stops the run that WaitAllInParallel started on the same state machine.
        UniTaskUtility.StopRun(_sm);
        base.Exit();

        _sm.ProjectContributors_Canvas.enabled = false;
        _sm.ProjectContributors_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.ProjectContributors_Button_AddСontributor.onClick.RemoveListener(AddContributor);
    }

    public override bool Validate()
    {
        return parameters.Length > 0 && parameters[0] is String;
    }

    public override void Display()
    {
        base.Display();
    }

    public override void Clear()
    {
        _project = null;
        _contributors.Clear();
    }

    private void GetProject()
    {
        AppManager.SetLoadingScreen(true);
        Project project = new Project(_projectId);
        _sm.StartCoroutine(project.GetWithTask<Project>(OnProjectGot, OnFailed));
    }

    private void OnProjectGot(Project project)
    {
        // Project no longer exists
        if(project == null)
        {
            _sm.Back();
            return;
        }

        _project = project;
        GetContributors();
    }

    private void GetContributors()
    {
        // Cleared first because GetProject can run again through the scroller callback passed in
        // DisplayContributors.
        _contributors.Clear();

        foreach (string userId in _project.Contributors)
        {
            User user = new User(userId);
            // Each fetch is only queued here, with a success callback and no failure callback.
            UniTaskUtility.AddToList(user.GetWithTask<User>(OnUserGot));
        }

        // Fire-and-forget: DisplayContributors runs once all the queued fetches complete. An empty
        // Contributors collection queues nothing.
        UniTaskUtility.WaitAllInParallel(_sm, DisplayContributors).Forget();
    }

    private void OnUserGot(User user)
    {
        // Skips a user already in the list, as judged by User's equality.
        if (_contributors.Contains(user) == false)
        {
            _contributors.Add(user);
        }
    }

    private void DisplayContributors()
    {
        AppManager.SetLoadingScreen(false);
        _sm.ProjectContributors_Label_ProjectName.text = _project.Name;
        // GetProject is passed as a callback so the list can re-fetch the project and redraw.
        _sm.ProjectContributors_ScrollerController.SetList(_contributors, _project, GetProject);
        _sm.ProjectContributors_Button_AddСontributor.gameObject.SetActive(_sm.AuthManager.User.UserType == User.UserTypes.Salesperson);
    }

    private void OnFailed(string error)
    {
        AppManager.SetLoadingScreen(true);
        _sm.Back();
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void AddContributor()
    {
        _sm.ChangeState(_sm.salespersonProjectIviteContributorsState, _projectId);
    }
}
