/*
 * Shows the details of one photo in a project: the project name, the photo's creator, its file
 * name and its creation date. On entry it reads a project id and a photo id from the state
 * parameters, shows the canvas and wires the back button. It then loads the project in a
 * coroutine, finds the photo in the project's Photos, and loads that photo's creator. Only then
 * does it hide the loading screen and fill the labels. A failed load, or a missing project or
 * photo, hides the loading screen and goes back. Clear resets the ids and the loaded objects.
 */
using Aldalix.FiniteStateMachine;

namespace App
{
    using System.Globalization;
    using System.Linq;
    using TMPro;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public class ProjectOverviewPhotoInfoState : State
    {
        private AppStateMachine _sm;
        private ProjectPhoto _projectPhoto;
        private Project _project;
        private User _creator;
        private string _projectPhotoId;
        private string _projectId;

        public ProjectOverviewPhotoInfoState(AppStateMachine stateMachine) : base("ProjectOverviewPhotoInfoState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _projectId = parameters[0] as string;
            _projectPhotoId = parameters[1] as string;

            _sm.ProjectPhotoInfo_Canvas.enabled = true;
            _sm.ProjectPhotoInfo_Button_Back.onClick.AddListener(OnButtonBackClicked);

            GetProject(_projectId);
        }

        public override void Exit()
        {
            base.Exit();

            _sm.ProjectPhotoInfo_Canvas.enabled = false;
            // Removing the listener on exit stops the shared back button from gaining one more
            // handler each time the state is entered.
            _sm.ProjectPhotoInfo_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        }

        public override bool Validate()
        {
            // Needs at least two string parameters, the project id first and the photo id second;
            // any extra parameters are ignored.
            return parameters.Length > 1 && parameters[0] is string && parameters[1] is string;
        }
        
        public override void Display()
        {
            base.Display();
            
            // Each label falls back to an empty string while its object is not loaded, for example
            // after Clear.
            _sm.ProjectPhotoInfo_Label_ProjectName.text = _project == null ? "" : _project.Name;
            _sm.ProjectPhotoInfo_Label_Creator.text = _creator == null ? "" : _creator.FullNameOrEmail;
            _sm.ProjectPhotoInfo_Label_FileName.text = _projectPhoto == null ? "" : _projectPhoto.FileDisplayName;
            // The timestamp is converted to local time for the signed-in user, then formatted
            // month/day/year with the invariant culture so the separators don't follow the device
            // locale.
            _sm.ProjectPhotoInfo_Label_CreationDate.text = _projectPhoto == null ? "" : DateTimeUtility.ToLocalTime(_projectPhoto.GetTimestampDateTime(_sm.AuthManager.User), _sm.AuthManager.User).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }
        
        public override void Clear()
        {
            _projectPhotoId = string.Empty;
            _projectId = string.Empty;

            _project = null;
            _creator = null;
            _projectPhoto = null;
        }
        
        private void OnButtonBackClicked()
        {
            _sm.Back();
        }
        
        private void OnGetFailure(string error)
        {
            // GetProject turned the loading screen on, so every failure path must turn it off
            // before going back.
            AppManager.SetLoadingScreen(false, null, 0f);
            _sm.Back();
        }
        
        private ProjectPhoto GetProjectPhoto(string projectPhotoId)
        {
            // Returns the first photo whose Id matches, or null when none does, which
            // OnGetProjectSuccess treats as an error.
            return _project.Photos.FirstOrDefault(x => x.Id.Equals(projectPhotoId));
        }

        private void GetProject(string projectId)
        {
            AppManager.SetLoadingScreen(true, null, 0f);
            
            Project proj = new Project(projectId);
            _sm.StartCoroutine(proj.GetWithTask<Project>(OnGetProjectSuccess, OnGetFailure));
        }

        private void OnGetProjectSuccess(Project project)
        {
            _project = project;

            if (_project == null)
            {
                string error = "Could not find the specified project";
                _sm.Popup_ErrorMessagePopup.Display(error, 3f);
                Debug.LogError(error);
                OnGetFailure(error);
                return;
            }

            _projectPhoto = GetProjectPhoto(_projectPhotoId);

            if (_projectPhoto == null)
            {
                string error = "Could not find the specified project photo";
                _sm.Popup_ErrorMessagePopup.Display(error, 3f);
                Debug.LogError(error);
                OnGetFailure(error);
                return;
            }
            
            // The loading screen stays up through this second request and is hidden in
            // OnGetCreator.
            GetCreator(_projectPhoto.CreatorId);
        }
        
        private void GetCreator(string userId)
        {
            User user = new User(userId);
            _sm.StartCoroutine(user.GetWithTask<User>(OnGetCreator, OnGetFailure));
        }
        
        private void OnGetCreator(User creator)
        {
            AppManager.SetLoadingScreen(false, null, 0f);

            _creator = creator;
            // Display runs only after both requests succeed, so the labels are filled once with
            // complete data.
            Display();
        }
    }
}
