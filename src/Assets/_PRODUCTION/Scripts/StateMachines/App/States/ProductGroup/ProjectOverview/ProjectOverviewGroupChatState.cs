/*
 * Shows a project's group chat. Enter reads the project id and an optional back-button flag,
 * resets the menu toggle, hooks the UI events and fetches the project. Once the project arrives,
 * its name is shown and the chat system is displayed for the current user and that project. The
 * loading screen and the message input offset wait for the chat system's loaded event. The project
 * button leaves for the customer or salesperson project overview, depending on the user type. Exit
 * unhooks every listener and refreshes the notification badge.
 */
using App;
using UnityEngine;
using Aldalix.FiniteStateMachine;

public class ProjectOverviewGroupChatState : State
{
    // SM
    private AppStateMachine _sm;

    // VARIABLES
    private string _projectId;
    private Project _project;
    private bool _showBackButton;

    public ProjectOverviewGroupChatState(AppStateMachine stateMachine) : base("ProjectOverviewGroupChatState",
        stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _projectId = parameters[0] as string;
        // When a second parameter is present it must be a bool, since the cast throws otherwise.
        // With only the id, the back button is shown.
        _showBackButton = parameters.Length > 1 ? (bool)parameters[1] : true;

        _sm.ProjectGroupChat_ChatSystem.Hide();
        _sm.ProjectGroupChat_ChatSystem.onChatSystemLoaded.AddListener(OnChatSystemLoaded);
        // The input offset stays inactive until OnChatSystemLoaded re-enables it.
        _sm.ProjectGroupChat_ChatSystem.messagesInputFieldHeightOffset.gameObject.SetActive(false);

        _sm.ProjectGroupChat_Canvas.enabled = true;
        _sm.ProjectGroupChat_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.ProjectGroupChat_MenuButton.onValueChanged.AddListener(OnMenuClicked);
        _sm.ProjectGroupChat_ProjectButton.onClick.AddListener(OnProjectClicked);
        // Set after the listener is attached, so a toggle that was on fires OnMenuClicked and
        // hides the menu panel too.
        _sm.ProjectGroupChat_MenuButton.isOn = false;
        _sm.ProjectGroupChat_Button_Back.gameObject.SetActive(_showBackButton);

        GetProject();
    }

    public override void Exit()
    {
        base.Exit();
        _sm.ProjectGroupChat_Canvas.enabled = false;

        _sm.ProjectGroupChat_ChatSystem.Hide();
        _sm.ProjectGroupChat_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.ProjectGroupChat_ChatSystem.onChatSystemLoaded.RemoveListener(OnChatSystemLoaded);
        _sm.ProjectGroupChat_MenuButton.onValueChanged.RemoveListener(OnMenuClicked);
        _sm.ProjectGroupChat_ProjectButton.onClick.RemoveListener(OnProjectClicked);

        // Runs on every exit, after all listeners are removed.
        _sm.FirebaseCloudMessagingManager.UpdateBadge();
    }

    public override bool Validate()
    {
        return parameters.Length > 0 && parameters[0] is string;
    }

    public override void Clear()
    {
        base.Clear();
    }

    private void GetProject()
    {
        AppManager.SetLoadingScreen(true);
        Project project = new Project(_projectId);
        _sm.StartCoroutine(project.GetWithTask<Project>(OnProjectGet, OnFailure));
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnProjectGet(Project project)
    {
        _project = project;
        _sm.ProjectGroupChat_ProjectName.text = _project.Name;
        _sm.ProjectGroupChat_ChatSystem.Display(_sm.AuthManager.User, _project);
    }

    private void OnFailure(string error)
    {
        _sm.Back();
    }

    private void OnChatSystemLoaded()
    {
        _sm.ProjectGroupChat_ChatSystem.messagesInputFieldHeightOffset.gameObject.SetActive(true);
        // The loading screen is hidden here rather than in OnProjectGet, so it also covers the
        // chat system's own loading.
        AppManager.SetLoadingScreen(false);
    }

    private void OnMenuClicked(bool isOn)
    {
        _sm.ProjectGroupChat_MenuPanel.SetActive(isOn);
    }

    private void OnProjectClicked()
    {
        // Only Customer users go to the customer overview; every other user type goes to the
        // salesperson overview.
        if (_sm.AuthManager.User.UserType == User.UserTypes.Customer)
        {
            _sm.ChangeState(_sm.customerProjectOverviewNewState, _projectId);
        }
        else
        {
            _sm.ChangeState(_sm.salespersonProjectOverviewNewState, _projectId);
        }
    }
}
