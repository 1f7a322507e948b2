/*
 * Runs the screen where a user names a project: either a new one, built from a product, or an
 * existing one whose name is loaded for editing. Enter reads a product id and a project id from
 * the state parameters, and a non-blank project id takes precedence. Next either creates the
 * project or saves a changed name. It then sends customers to the project overview and other users
 * to the CTA step. A customer's new project also gets the associated user as a contributor and the
 * company's default CTA, and a group chat notice is posted for each of the two users.
 */
using UnityEngine;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using App;

public class NameYourProjectState : State
{
    private AppStateMachine _sm;

    /// <summary>
    /// Non-null once an existing project is fetched or CreateProject builds a new one; Next then
    /// updates instead of creating, and Back deletes it.
    /// </summary>
    private Project project;
    /// <summary>
    /// Set only by the product fetch; while it stays null, a new project is created without a
    /// product and marked Complete.
    /// </summary>
    private Product product;

    public NameYourProjectState(AppStateMachine stateMachine) : base("NameYourProjectState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
        // Missing or non-string parameters become null, so a blank or absent project id falls
        // through to the product id check.
        string productId = parameters.Length > 0 ? (parameters[0] as string) : null;
        string projectId = parameters.Length > 1 ? (parameters[1] as string) : null;

        _sm.NameYourProject_InputField_ProjectName.text = "";
        // Customers finish at this step, so their button reads Create Project; other users
        // continue to the CTA step.
        _sm.NameYourProject_NextButtonLabel.text = _sm.AuthManager.User.UserType == User.UserTypes.Customer ? "Create Project" : "Next";

        _sm.NameYourProject_Canvas.enabled = true;
        _sm.NameYourProject_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.NameYourProject_Button_Next.onClick.AddListener(OnButtonNextClicked);
        // In the branches below, with neither id no fetch runs, and project and product keep the
        // values they had since the last Clear.
        _sm.NameYourProject_Scrollbar.value = 1;

        // If we are creating a new edited project
        if (!string.IsNullOrWhiteSpace(projectId))
            EditProjectFlow(projectId);
        // Default New Project flow
        else if (!string.IsNullOrWhiteSpace(productId))
            NewProductProjectFlow(productId);
    }

    public override void Exit()
    {
        base.Exit();
        _sm.NameYourProject_Canvas.enabled = false;
        _sm.NameYourProject_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.NameYourProject_Button_Next.onClick.RemoveListener(OnButtonNextClicked);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();
    }

    /// <summary>
    /// Drops the fetched or created objects so a later visit starts with no project and no product.
    /// </summary>
    public override void Clear()
    {
        product = null;
        project = null;
    }

    private void OnButtonBackClicked()
    {
        // project is non-null both after an edit-flow fetch and after a creation, so in either
        // case the record is deleted before going back.
        if (project != null)
        {
            // If we are going Back, delete the project from the DB
            project.DeleteFromDb(_sm.Back, null, false);
        }
        else
            _sm.Back();
    }

    private void NewProductProjectFlow(string productId)
    {
        AppManager.SetLoadingScreen(true);
        Product p = new Product(productId);
        _sm.StartCoroutine(p.GetWithTask<Product>(OnGetProductSuccess, OnGetFailure, false, false, true, 3));
    }

    private void OnGetProductSuccess(Product product)
    {
        AppManager.SetLoadingScreen(false);
        // A null result counts as not found: the error shows for 3 seconds, is logged, and the
        // state goes back.
        if (product != null)
            this.product = product;
        else
        {
            string errorMessage = "Could not find the specified product.";
            _sm.Popup_ErrorMessagePopup.Display(errorMessage, 3f);
            Debug.LogError(errorMessage);
            _sm.Back();
        }
    }

    private void OnGetFailure(string error)
    {
        _sm.Back();
    }

    private void EditProjectFlow(string projectId)
    {
        AppManager.SetLoadingScreen(true);
        Project p = new Project(projectId);
        _sm.StartCoroutine(p.GetWithTask<Project>(OnGetProjectSuccess, OnGetFailure, false, false, true, 3));
    }

    private void OnGetProjectSuccess(Project project)
    {
        AppManager.SetLoadingScreen(false);
        if (project != null)
        {
            this.project = project;
            _sm.NameYourProject_InputField_ProjectName.text = project.Name;
        }
        else
        {
            string errorMessage = "Could not find the specified project";
            _sm.Popup_ErrorMessagePopup.Display(errorMessage, 3f);
            Debug.LogError(errorMessage);
            _sm.Back();
        }
    }

    private void OnButtonNextClicked()
    {
        // The name is trimmed before the blank check, so whitespace-only input is rejected and
        // saved names carry no surrounding spaces.
        string projectName = _sm.NameYourProject_InputField_ProjectName.text.Trim();
        if (string.IsNullOrWhiteSpace(projectName))
        {
            _sm.Popup_ErrorMessagePopup.Display("Enter your project's name", 3f);
            return;
        }
        if (project == null)
            CreateProject(projectName);
        else
            UpdateProject(projectName);
    }

    private void CreateProject(string projectName)
    {
        // The project is assigned to the field before any save, so a later Next click goes to
        // UpdateProject; ProductId and Product are null when no product was loaded.
        project = new Project()
        {
            Name = projectName,
            ProductId = product?.Id,
            CompanyId = _sm.AuthManager.User.CompanyId,
            CreatorId = _sm.AuthManager.User.Id,
            Product = product,
        };
        if (product == null)
            project.Status = ProjectStatus.Complete;
        else
            CreateMeasurementsFromProduct();
        // The creator is always a contributor; customers also add their associated user and must
        // fetch the company's CTA before the first save.
        project.Contributors.Add(_sm.AuthManager.User.Id);
        if (_sm.AuthManager.User.UserType == User.UserTypes.Customer)
        {
            project.Contributors.Add(_sm.AuthManager.User.AssociatedUserId);
            SetDefaultProjectCta();
        }
        else
            project.AddOrUpdateDb(OnAddedProjectSuccess);
    }

    /// <summary>
    /// Sets the default project CTA with a value from this company
    /// </summary>
    private void SetDefaultProjectCta()
    {
        Company userCompany = new Company(_sm.AuthManager.User.CompanyId);
        // On a failed company fetch, project is reset to null, so the next Next click builds a new
        // project instead of updating an unsaved one.
        _sm.StartCoroutine(userCompany.GetWithTask<Company>((Company company) =>
        {
            // The company default is cast straight to ProjectCTA, so the two must share numeric
            // values.
            project.ProjectCta = (ProjectCTA)company.DefaultProjectOverviewCta;
            project.AddOrUpdateDb(OnAddedProjectSuccess);
        }, (string error) => { project = null; }, false, false, true, 3));
    }

    /// <summary>
    /// Creates and fills in the Measurements for a new Project using the product measurements
    /// </summary>
    private void CreateMeasurementsFromProduct()
    {
        // Each required product measurement becomes a ProjectMeasurement built from its name
        // alone; no other measurement fields are copied.
        foreach (ProductMeasurement measurement in product.RequiredMeasurements)
        {
            project.Measurements.Add(new ProjectMeasurement(measurement.Name));
        }
    }

    private void UpdateProject(string projectName)
    {
        // An unchanged name skips the database write and goes straight on.
        if (projectName.Equals(project.Name))
        {
            OnAddedProjectSuccess();
            return;
        }
        project.Name = projectName;
        project.AddOrUpdateDb(OnAddedProjectSuccess);
    }

    /// <summary>
    /// Customers post the join notices, then go to the overview with true and the project id as
    /// parameters; other users go to the CTA step with the project id.
    /// </summary>
    private void OnAddedProjectSuccess()
    {
        AppManager.SetLoadingScreen(false);
        if (_sm.AuthManager.User.UserType == User.UserTypes.Customer)
        {
            SendServiceMessageToGroupChat(_sm.AuthManager.User);
            SendMessageForAssociatedUser();
            _sm.ChangeState(_sm.customerProjectOverviewNewState, true, project.Id);
        }
        else
        {
            _sm.ChangeState(_sm.salespersonProjectSetCtaState, project.Id);
        }
            
    }

    private void SendServiceMessageToGroupChat(User user)
    {
        // The name sits inside <b> tags; the message is filed under the given user's company and
        // this project.
        string messageText = $"<b>{user.FullNameOrEmail}</b> was added to this project. Say hi!";
        Message serviceMessage = new Message(messageText, MessageCategory.Text, user.CompanyId, project.Id);
        serviceMessage.AddOrUpdateDb();
    }

    private void SendMessageForAssociatedUser()
    {
        // Fetches the associated user first so the notice carries their name; because the callback
        // reuses SendServiceMessageToGroupChat, that message uses the associated user's CompanyId.
        User associatedUser = new User(_sm.AuthManager.User.AssociatedUserId);
        _sm.StartCoroutine(associatedUser.GetWithTask<User>(SendServiceMessageToGroupChat));
    }
}
