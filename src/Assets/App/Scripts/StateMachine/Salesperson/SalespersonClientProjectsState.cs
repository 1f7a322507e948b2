/*
 * Shows a salesperson the projects linked to one customer. Enter takes a string customer id, shows
 * the canvas, hooks up the back button and loads the customer. On success, two project queries are
 * queued and run in parallel, and both add their results to one shared list. When every query has
 * finished, any failure sends the state machine back; otherwise the list is shown and the loading
 * screen is hidden. Exit calls UniTaskUtility.StopRun and unhooks the button.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using Aldalix;
using Aldalix.FiniteStateMachine;
using App;

public class SalespersonClientProjectsState : State
{
    #region Members
    AppStateMachine _sm;

    public string customerId;
    User customer;

    List<Project> projects = new List<Project>();

    /// <summary>
    /// Set by either query's failure callback and read only after every queued query finishes, so
    /// one failure also discards the other query's results.
    /// </summary>
    bool _failedToGetProjects;
    #endregion

    #region Constructors
    public SalespersonClientProjectsState(AppStateMachine stateMachine) : base(nameof(SalespersonClientProjectsState), stateMachine) { _sm = stateMachine; }
    #endregion

    #region Methods
    public override void Enter()
    {
        base.Enter();

        // Validate only accepts a non-null string here, so ToString returns the id itself.
        customerId = parameters[0].ToString();

        // Reset here so a failure from an earlier entry does not send this entry back.
        _failedToGetProjects = false;

        _sm.SalespersonViewsClientProjects_Canvas.enabled = true;
        // Exit removes this same listener, which keeps repeated entries from stacking handlers.
        _sm.SalespersonViewsClientProjects_Button_Back.onClick.AddListener(OnButtonBackClicked);

        User user = new User(customerId);
        _sm.StartCoroutine(user.GetWithTask<User>(OnGetCustomerSuccess, OnGetCustomerFailure));
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        UniTaskUtility.StopRun(_sm);
        base.Exit();

        _sm.SalespersonViewsClientProjects_Canvas.enabled = false;
        _sm.SalespersonViewsClientProjects_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
    }

    public override bool Validate()
    {
        if (parameters.Length == 0 || parameters[0] == null || parameters[0].GetType() != typeof(string))
            return false;

        return true;
    }

    public override void Display()
    {
        base.Display();

        _sm.SalespersonClientProjectsScroller_Scroller_Controller.SetList(projects);
    }

    public override void Clear()
    {
        base.Clear();

        projects.Clear();
    }

    void OnButtonBackClicked()
    {
        _sm.Back();
    }

    void OnGetCustomerSuccess(User customer)
    {
        this.customer = customer;

        GetProjects();
    }

    void GetProjects()
    {
        Project project = new Project();

        // Both queries pass OnGetProjects, so their results go into the same list.
        UniTaskUtility.AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure, new Dictionary<string, string> { { "CustomerId", customer.Id }, { "CompanyId", customer.CompanyId } }, null, true, false));

        UniTaskUtility.AddToList(project.GetAllWithTask<Project>(OnGetProjects, OnGetProjectsFailure, new Dictionary<string, string> { { "CompanyId", customer.CompanyId } }, new Dictionary<string, string> { { "Contributors", customer.Id } }, true, true));

        UniTaskUtility.WaitAllInParallel(_sm, OnGetAllProjectsSuccess).Forget();
    }

    /// <summary>
    /// If the customer cannot be loaded, no project query starts and the state goes back.
    /// </summary>
    void OnGetCustomerFailure(string error)
    {
        _sm.Back();
    }

    void OnGetProjects(List<Project> foundProjects)
    {
        // Null or empty results add nothing to the list.
        if (foundProjects == null || foundProjects.Count < 1)
            return;

        projects.AddRange(foundProjects);
    }

    void OnGetAllProjectsSuccess()
    {
        if (_failedToGetProjects)
        {
            _sm.Back();
            return;
        }

        Display();

        AppManager.SetLoadingScreen(false);
    }

    void OnGetProjectsFailure(string error)
    {
        _failedToGetProjects = true;
    }
    #endregion
}
