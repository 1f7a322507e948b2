using UnityEngine;
using App;
using Aldalix;
using Cysharp.Threading.Tasks;

namespace Desktop
{
    public class DesktopProjectSetCtaState : Aldalix.FiniteStateMachine.State
    {
        #region Fields

        /// <summary>
        /// The state machine the state is belongs to
        /// </summary>
        private DesktopStateMachine _sm;

        /// <summary>
        /// The project being set up
        /// </summary>
        private Project _project;

        /// <summary>
        /// The company the salesperson is belonging to
        /// </summary>
        private Company _company;

        /// <summary>
        /// The id of the created project being set up
        /// </summary>
        private string _projectId;

        /// <summary>
        /// The CTA the salesperson selected by default or from the dropdown
        /// </summary>
        private ProjectCTA _selectedOption;

        #endregion

        #region Constructors

        public DesktopProjectSetCtaState(DesktopStateMachine stateMachine) : base(nameof(DesktopProjectSetCtaState), stateMachine)
        {
            _sm = stateMachine;
        }

        #endregion

        #region Public Methods

        public override void Enter()
        {
            base.Enter();

            AppManager.SetLoadingScreen(true);

            _projectId = (string) parameters[0];
            _selectedOption = default;

            _sm.SideMenu.ShowMenu();
            _sm.SalespersonProjectSetCta_Canvas.enabled = true;

            _sm.SalespersonProjectSetCta_BackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonProjectSetCta_NextButton.onClick.AddListener(Next);
            _sm.SalespersonProjectSetCta_PreviousButton.onClick.AddListener(OnPreviousStepButtonClicked);

            _sm.SalespersonProjectSetCta_Scroller.SetSelectDelegate(OnCTASelected);
            _sm.SalespersonProjectSetCta_Scroller.SetList(null);

            GetAllRequiredData(_projectId);
        }

        public override void Exit()
        {
            UniTaskUtility.StopRun(_sm);
            
            base.Exit();

            _sm.SalespersonProjectSetCta_Canvas.enabled = false;

            _sm.SalespersonProjectSetCta_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonProjectSetCta_NextButton.onClick.RemoveListener(Next);
            _sm.SalespersonProjectSetCta_PreviousButton.onClick.RemoveListener(OnPreviousStepButtonClicked);
        }

        public override bool Validate()
        {
            return parameters[0] is string;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gets all the data required for the setting up the sales process for the project
        /// </summary>
        /// <param name="projectId">The ID of the project to set up</param>
        private void GetAllRequiredData(string projectId)
        {
            AppManager.SetLoadingScreen(true);

            Project projectGetter = new Project(projectId);
            Company companyGetter = new Company(_sm.AuthManager.User.CompanyId);

            UniTaskUtility.AddToList(projectGetter.GetWithTask<Project>(OnGotProject, OnFailure));
            UniTaskUtility.AddToList(companyGetter.GetWithTask<Company>(OnGotCompany, OnFailure));

            UniTaskUtility.WaitAllInParallel(_sm, OnGotAllData).Forget();
        }

        /// <summary>
        /// Event triggered when the company has been retrieved from the database
        /// </summary>
        /// <param name="company">The company whom data was retrieved</param>
        private void OnGotCompany(Company company)
        {
            _company = company;

            _sm.SalespersonProjectSetCta_Scroller.SetList(_company);
            _selectedOption = (ProjectCTA)_company.DefaultProjectOverviewCta; 
        }

        /// <summary>
        /// Event triggered when the database query fails
        /// </summary>
        /// <param name="error">The error the failure resulted into</param>
        private void OnFailure(string error)
        {
            if (_sm.GetCurrentState() != this)
                return;

            // In case of a failure(Equals an error most of the times) just go back to the previous state
            OnButtonBackClicked();
        }

        /// <summary>
        /// Event triggered when the project to set up has been retrieved successfuly from the database
        /// </summary>
        /// <param name="project">The project whom data were retrived from the database</param>
        private void OnGotProject(Project project)
        {
            _project = project;
        }

        /// <summary>
        /// Event triggered when all the required data fro setting up the running sales process have been retrived
        /// </summary>
        private void OnGotAllData()
        {
            if (_sm.GetCurrentState() != this || _company == null)
                return;

            AppManager.SetLoadingScreen(false);

            _sm.SalespersonProjectSetCta_Scroller.SelectDefaultValue(_company.DefaultProjectOverviewCta);
        }

        /// <summary>
        /// Clears the current state so that no data would be persisted between two runs of the state
        /// </summary>
        public override void Clear()
        {
            base.Clear();

            _project = null;
            _company = null;
        }

        /// <summary>
        /// Event triggered when the CTA selection change
        /// </summary>
        /// <param name="selectedOption">The newly selected option</param>
        private void OnCTASelected(ProjectCTA selectedOption)
        {
            _selectedOption = selectedOption;
        }

        /// <summary>
        /// Event triggered when the back button pressed
        /// </summary>
        private void OnButtonBackClicked()
        {
            // In case the project is not null delete it from the db, since it means some data is updated but
            // the whole project setup process is not completed
            if (_project != null)
            {
                _project.DeleteFromDb(GoToProjectsState, (string _) => GoToProjectsState());
                return;
            }

            GoToProjectsState();
        }

        /// <summary>
        /// Event triggered when the previous step button pressed
        /// </summary>
        private void OnPreviousStepButtonClicked()
        {
            _sm.GetHistory().Peek().parameters = new object[] {_project.ProductId, _projectId};
            _project.ProjectCta = _selectedOption;
            _project.AddOrUpdateDb(_sm.Back, OnFailure);
        }

        /// <summary>
        /// Event triggered when the next step button pressed
        /// </summary>
        private void Next()
        {
            if (_selectedOption <= default(ProjectCTA))
            {
                _sm.Popup_ErrorMessagePopup.Display("Please, select the CTA obviously");
            }
            else
            {
                _project.ProjectCta = _selectedOption;

                // Commit the call to action to the database
                _project.AddOrUpdateDb(GoToNextState, OnFailure);
            }
        }

        /// <summary>
        /// Event triggered when the selected call to action is uploaded to the server
        /// </summary>
        private void GoToNextState()
        {
            if (_sm.GetCurrentState() != this)
                return;

            AppManager.SetLoadingScreen(false);

            // Go to the next state
            _sm.ChangeState(_sm.salespersonProjectContributorsState, _projectId, true);
        }

        /// <summary>
        /// Transists the user to the main menu
        /// </summary>
        private void GoToProjectsState()
        {
            _sm.ChangeState(_sm.salespersonProjectsState);
        }

        #endregion
    }
}
