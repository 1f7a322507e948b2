/*
 * Shows one project's group chat on the desktop. Enter reads a project id and an optional
 * back-button flag from the state parameters, wires the chat, back and project buttons, shows the
 * side menu and starts fetching the project. A successful fetch shows the project name and
 * displays the chat for the signed-in user. The loading screen turned on before the fetch stays up
 * until the chat system reports it has loaded. A failed fetch goes back, and Exit removes the
 * listeners, hides the canvas and chat, then updates the badge.
 */
using App;
using UnityEngine.Events;
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopProjectGroupChatState : State
    {
        private DesktopStateMachine _sm;
        private string _projectId;
        private Project _project;
        private bool _showBackButton;
        public DesktopProjectGroupChatState(DesktopStateMachine stateMachine) : base("DesktopProjectGroupChatState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _projectId = parameters[0] as string;
            // The back button is shown unless a second parameter says false; that parameter must
            // be a bool, or the cast throws.
            _showBackButton = parameters.Length > 1 ? (bool)parameters[1] : true;

            // The chat is hidden first, so nothing shows until OnProjectGet displays it for the
            // fetched project.
            _sm.ProjectGroupChat_ChatSystem.Hide();
            _sm.ProjectGroupChat_ChatSystem.onChatSystemLoaded.AddListener(OnChatSystemLoaded);


            _sm.ProjectGroupChat_Canvas.enabled = true;
            _sm.ProjectGroupChat_Button_Back.onClick.AddListener(OnButtonBackClicked);

            _sm.ProjectGroupChat_ProjectButton.onClick.AddListener(OnProjectClicked);

            _sm.ProjectGroupChat_Button_Back.gameObject.SetActive(_showBackButton);


            _sm.SideMenu.ShowMenu(true);

            GetProject();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.ProjectGroupChat_Canvas.enabled = false;
            _sm.ProjectGroupChat_ChatSystem.Hide();
            _sm.ProjectGroupChat_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.ProjectGroupChat_ChatSystem.onChatSystemLoaded.RemoveListener(OnChatSystemLoaded);

            _sm.ProjectGroupChat_ProjectButton.onClick.RemoveListener(OnProjectClicked);

            _sm.FirebaseCloudMessagingManager.UpdateBadge();
        }

        /// <summary>
        /// Only the first parameter is checked, and it must be a string project id; a second
        /// parameter is not checked here.
        /// </summary>
        public override bool Validate()
        {
            if (parameters.Length == 0 || (parameters[0] is string) == false)
            {
                return false;
            }

            return true;
        }

        private void GetProject()
        {
            AppManager.SetLoadingScreen(true);
            Project project = new Project(_projectId);
            // The fetch runs as a coroutine on the state machine and is tried up to 3 times before
            // OnFailure runs.
            _sm.StartCoroutine(project.GetWithTask<Project>(OnProjectGet, OnFailure, false, false, true, tries: 3));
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
            AppManager.SetLoadingScreen(false);
        }

        private void OnProjectClicked()
        {
            // The same project id is passed on, so the overview state opens the project whose chat
            // was shown.
            _sm.ChangeState(_sm.projectOverviewState, _projectId);
        }
    }
}
