/*
 * Lets a salesperson choose the call-to-action for a project. Enter reads the project id, wires
 * the back and next buttons and the scroller's select delegate, and fetches the project and the
 * company in parallel. When the company arrives, the scroller is filled from it and the company's
 * default CTA becomes the current choice; that default is applied to the scroller once both
 * fetches finish. Next writes the choice to the project, saves it and moves to the contributors
 * state with the project id and true. Back rewrites the previous state's parameters before
 * returning to it.
 */
using App;
using static App.FirestoreCollection;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Aldalix;

public class SalespersonProjectSetCtaState : Aldalix.FiniteStateMachine.State
{
    private AppStateMachine _sm;
    private Project _project;
    private Company _company;
    private string _projectId;

    private ProjectCTA _selectedOption;

    public SalespersonProjectSetCtaState(AppStateMachine stateMachine) : base("SalespersonProjectSetCtaState",
        stateMachine)
    {
        _sm = stateMachine;
    }

    #region Base State

    public override void Enter()
    {
        base.Enter();
        AppManager.SetLoadingScreen(true);
        _projectId = (string) parameters[0];
        // Reset to None so a choice from an earlier visit does not carry over if the company never
        // loads.
        _selectedOption = ProjectCTA.None;
        _sm.SalespersonProjectSetCta_Canvas.enabled = true;
        _sm.SalespersonProjectSetCta_BackButton.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonProjectSetCta_NextButton.onClick.AddListener(Next);
        _sm.SalespersonProjectSetCta_Scroller.SetSelectDelegate(OnCTASelected);
        _sm.SalespersonProjectSetCta_Scroller.SetList(null);
        GetAllRequiredData(_projectId);
    }

    public override void Exit()
    {
        Aldalix.UniTaskUtility.StopRun(_sm);
        base.Exit();
        _sm.SalespersonProjectSetCta_Canvas.enabled = false;
        _sm.SalespersonProjectSetCta_BackButton.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonProjectSetCta_NextButton.onClick.RemoveListener(Next);
    }

    public override bool Validate()
    {
        // Only the type of the first parameter is checked.
        return parameters[0] is string;
    }

    #endregion

    private void GetAllRequiredData(string projectId)
    {
        AppManager.SetLoadingScreen(true);
        var project = new Project(projectId);
        var company = new Company(_sm.AuthManager.User.CompanyId);
        project.GetWithTask<Project>(OnGotProject, OnFailure).AddToList();
        company.GetWithTask<Company>(OnGotCompany, OnFailure).AddToList();
        Aldalix.UniTaskUtility.WaitAllInParallel(_sm, OnGotAllData).Forget();
    }

    private void OnGotCompany(Company company)
    {
        _company = company;
        _sm.SalespersonProjectSetCta_Scroller.SetList(_company);
        // The company default becomes the choice, so Next works even if the user never touches the
        // scroller.
        _selectedOption = (ProjectCTA) _company.DefaultProjectOverviewCta;
    }

    private void OnFailure(string error)
    {
        // A failed fetch or save only hides the loading screen; the state stays open.
        AppManager.SetLoadingScreen(false);
    }

    private void OnGotProject(Project project)
    {
        _project = project;
    }

    private void OnGotAllData()
    {
        AppManager.SetLoadingScreen(false);
        // The scroller's preselection is applied only when the company loaded.
        if (_company != null)
            _sm.SalespersonProjectSetCta_Scroller.SelectDefaultValue(_company.DefaultProjectOverviewCta);
    }

    public override void Clear()
    {
        base.Clear();
        _project = null;
        _company = null;
    }

    private void OnCTASelected(ProjectCTA selectedOption)
    {
        _selectedOption = selectedOption;
    }

    private void OnButtonBackClicked()
    {
        // The state on top of the history, which Back returns to, gets the product id and project
        // id as its parameters. This needs _project to be loaded.
        _sm.GetHistory().Peek().parameters = new object[] {_project.ProductId, _projectId};
        _sm.Back();
    }

    private void Next()
    {
        // None, and any value ordered below it, counts as no choice. For example, a company
        // default of None with no pick shows the error and saves nothing.
        if (_selectedOption <= ProjectCTA.None)
        {
            _sm.Popup_ErrorMessagePopup.Display("Please, select the CTA obviously", 3f);
            return;
        }

        _project.ProjectCta = _selectedOption;
        // OnFailure also handles a failed save, and GoToNextState runs only after a successful
        // write.
        _project.AddOrUpdateDb(GoToNextState, OnFailure,
            changes: true, overwrite: false);
    }

    private void GoToNextState()
    {
        AppManager.SetLoadingScreen(false);
        _sm.ChangeState(_sm.salespersonProjectContributorsState, _projectId,
            true);
    }
}
