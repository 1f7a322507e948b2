/*
 * Lets the user name a project, either a new one built from a product or an existing one being
 * edited. Enter reads an optional product id and project id, loads the matching record through a
 * coroutine, and wires the buttons and the name field; Exit unwires them. Next trims the name,
 * shows an error when it is blank, then creates or renames the project, saves it and moves to
 * salespersonProjectSetCtaState with the project id. Back and Previous delete any project held in
 * this state before leaving. Every asynchronous callback first checks that this state is still
 * current.
 */
using App;
using Aldalix.FiniteStateMachine;
using UnityEngine;

namespace Desktop
{
    public class DesktopNameYourProjectState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Null until the edit flow loads a project or CreateProject builds one; while null, Next
        /// creates instead of updating and Back/Previous skip the database delete.
        /// </summary>
        private App.Project project;
        /// <summary>
        /// Set only by the new-product flow; its Id and RequiredMeasurements feed CreateProject,
        /// and null means the project is created without a product.
        /// </summary>
        private App.Product product;

        public DesktopNameYourProjectState(DesktopStateMachine stateMachine) : base("DesktopNameYourProjectState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            // Index 0 is the product id and index 1 the project id; a missing entry or a
            // non-string value becomes null.
            string productId = parameters.Length > 0 ? parameters[0] as string : null;
            string projectId = parameters.Length > 1 ? parameters[1] as string : null;

            // Reset the error and the name so input from an earlier visit does not show.
            ShowError(false);
            
            _sm.NameYourProject_InputField_ProjectName.text = "";
            _sm.SideMenu.ShowMenu(true);

            _sm.NameYourProject_Canvas.enabled = true;
            // Each listener added here is removed in Exit; without that, re-entering would stack
            // handlers and one click would run them several times.
            _sm.NameYourProject_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.NameYourProject_Button_Next.onClick.AddListener(OnButtonNextClicked);
            _sm.NameYourProject_Button_Previous.onClick.AddListener(OnPreviousStepClicked);
            _sm.NameYourProject_InputField_ProjectName.onValueChanged.AddListener(OnInputFieldValueChanged);

            // The project id wins when both are given. When neither is given, nothing loads and
            // Next later creates a project with no product.
            if (!string.IsNullOrWhiteSpace(projectId))
            {
                EditProjectFlow(projectId);
            }
            else if (!string.IsNullOrWhiteSpace(productId))
            {
                NewProductProjectFlow(productId);
            }
        }

        public override void Exit()
        {
            base.Exit();

            _sm.NameYourProject_Canvas.enabled = false;
            _sm.NameYourProject_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.NameYourProject_Button_Next.onClick.RemoveListener(OnButtonNextClicked);
            _sm.NameYourProject_Button_Previous.onClick.RemoveListener(OnPreviousStepClicked);
            _sm.NameYourProject_InputField_ProjectName.onValueChanged.RemoveListener(OnInputFieldValueChanged);
        }

        public override bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Clearing both references makes Next create rather than update, and makes Back/Previous
        /// navigate without deleting.
        /// </summary>
        public override void Clear()
        {
            product = null;
            project = null;
        }

        private void OnButtonBackClicked()
        {
            if (project != null)
            {
                // Both the success callback and the failure lambda, which ignores the error, go to
                // the projects list, so a failed delete never blocks leaving.
                project.DeleteFromDb(GoToProjectsState, _ =>
                {
                    GoToProjectsState();
                });
            }
            else
            {
                GoToProjectsState();
            }
        }

        private void OnPreviousStepClicked()
        {
            if (project != null)
            {
                // Same pattern as the Back button, but returns to the previous state whether or
                // not the delete succeeds.
                project.DeleteFromDb(_sm.Back, _ =>
                {
                    _sm.Back();
                });
            }
            else
            {
                _sm.Back();
            }
        }

        private void NewProductProjectFlow(string productId)
        {
            // The loading screen is hidden again in OnGetProductSuccess.
            AppManager.SetLoadingScreen(true);
            
            Product product = new Product(productId);
            // The fetch runs as a coroutine started on the state machine, and its result arrives
            // in one of the two callbacks.
            _sm.StartCoroutine(product.GetWithTask<Product>(OnGetProductSuccess, OnGetFailure));
        }

        private void OnGetProductSuccess(Product product)
        {
            // Ignore a response that arrives after the user has left this state, so a late load
            // cannot change the UI or navigate away from another state.
            if (_sm.GetCurrentState() != this)
            {
                return;
            }
            
            AppManager.SetLoadingScreen(false);

            if (product != null)
            {
                this.product = product;
            }
            else
            {
                // A missing product shows a popup and leaves through the Back handler.
                string message = "Could not find the specified product";
                _sm.Popup_ErrorMessagePopup.Display(message);
                Debug.LogError(message);
                OnButtonBackClicked();
            }
        }

        private void OnGetFailure(string error)
        {
            if (_sm.GetCurrentState() != this)
            {
                return;
            }
            
            // Failures of both the product and the project load take the Back handler path.
            OnButtonBackClicked();
        }

        private void EditProjectFlow(string projectId)
        {
            AppManager.SetLoadingScreen(true);
            
            Project project = new Project(projectId);
            _sm.StartCoroutine(project.GetWithTask<Project>(OnGetProjectSuccess, OnGetFailure));
        }

        private void OnGetProjectSuccess(Project project)
        {
            if (_sm.GetCurrentState() != this)
            {
                return;
            }
            
            AppManager.SetLoadingScreen(false);

            if (project != null)
            {
                this.project = project;
                // Prefilling the loaded name means pressing Next without edits skips the save in
                // UpdateProject.
                _sm.NameYourProject_InputField_ProjectName.text = project.Name;
            }
            else
            {
                string message = "Could not find the specified project";
                _sm.Popup_ErrorMessagePopup.Display(message);
                Debug.LogError(message);
                // Unlike a missing product, this goes straight to the projects list without the
                // delete path.
                GoToProjectsState();
            }
        }

        private void OnButtonNextClicked()
        {
            // Trimming saves "  Kitchen " as "Kitchen"; whitespace-only input becomes empty and is
            // rejected below.
            string projectName = _sm.NameYourProject_InputField_ProjectName.text.Trim();

            if (string.IsNullOrWhiteSpace(projectName))
            {
                ShowError(true);
                return;
            }

            if (project == null)
            {
                CreateProject(projectName);
            }
            else
            {
                UpdateProject(projectName);
            }
        }
        
        private void CreateProject(string projectName)
        {
            // The creator is added as a contributor below, and ProductId is null when no product
            // was loaded.
            project = new Project
            {
                Name = projectName,
                ProductId = product?.Id,
                CompanyId = _sm.AuthManager.User.CompanyId,
                CreatorId = _sm.AuthManager.User.Id,
                Product = product
            };

            // With no product the project is marked Complete at once; otherwise it gets one empty
            // measurement per required measurement.
            if (product == null)
            {
                project.Status = ProjectStatus.Complete;
            }
            else
            {
                CreateMeasurementsFromProduct();
            }
            
            project.Contributors.Add(_sm.AuthManager.User.Id);

            // The field is assigned before the save, so Back or Previous pressed before the
            // callback would already delete this project.
            project.AddOrUpdateDb(OnAddedProjectSuccess);
        }

        private void CreateMeasurementsFromProduct()
        {
            // A product with three required measurements yields three ProjectMeasurements, each
            // carrying only the measurement's name.
            foreach (ProductMeasurement measurement in product.RequiredMeasurements)
            {
                project.Measurements.Add(new ProjectMeasurement(measurement.Name));
            }
        }

        private void UpdateProject(string projectName)
        {
            // The comparison is case-sensitive: "kitchen" against "Kitchen" counts as a change and
            // triggers a save, while an identical name skips the database write.
            if (projectName.Equals(project.Name))
            {
                OnAddedProjectSuccess();
                return;
            }
            
            project.Name = projectName;
            project.AddOrUpdateDb(OnAddedProjectSuccess);
        }

        private void OnAddedProjectSuccess()
        {
            if (_sm.GetCurrentState() != this)
            {
                return;
            }
            
            AppManager.SetLoadingScreen(false);
            // The project's Id is passed as the next state's only parameter.
            _sm.ChangeState(_sm.salespersonProjectSetCtaState, project.Id);
        }

        private void GoToProjectsState()
        {
            _sm.ChangeState(_sm.salespersonProjectsState);
        }

        private void ShowError(bool show)
        {
            // The message and the outline are toggled together.
            _sm.NameYourProject_ErrorMessage.SetActive(show);
            _sm.NameYourProject_ErrorOutline.SetActive(show);
        }

        private void OnInputFieldValueChanged(string value)
        {
            // Typing non-blank text hides the error; clearing the field does not show it again,
            // since only Next does that.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            ShowError(false);
        }
    }
}
