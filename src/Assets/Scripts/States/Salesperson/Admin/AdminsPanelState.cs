/*
 * Shows a company summary for the signed-in user: it loads the user's company, sets its logo, then
 * queries customers, salespeople and products in parallel. Display fills in the counts and company
 * name once all three queries have finished. If any query fails, the parallel run is stopped and
 * the state goes Back. The buttons lead to the members, clients, products, company name and
 * company settings states.
 */
#nullable enable

using System.Collections.Generic;
using UnityEngine;
using Aldalix;
using Aldalix.FiniteStateMachine;
using Cysharp.Threading.Tasks;
using App;

public class AdminsPanelState : State
{
    private AppStateMachine _sm;
    /// <summary>
    /// Assigned only inside the fetch callback in Enter; the local company created in Enter is a
    /// separate object used to run the query.
    /// </summary>
    private Company company = new Company();
    private List<User> customers = new List<User>();
    private List<User> salespeople = new List<User>();
    private List<Product> products = new List<Product>();

    public AdminsPanelState(AppStateMachine stateMachine) : base("AdminsPanelState", stateMachine)
    {
        this._sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();
        // The loading screen stays up until OnLoadAll, after all three list queries have finished.
        App.AppManager.SetLoadingScreen(true);
        
        // The icon is cleared first and then set or defaulted inside the callback after the
        // company loads.
        _sm.SalespersonViewsAdminPanel_LogoIcon.ClearIcon();
        _sm.SalespersonViewsAdminPanel_Canvas.enabled = true;
        
        _sm.SalespersonViewsAdminPanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminPanel_Button_Customers.onClick.AddListener(OnButtonCustomersClicked);
        _sm.SalespersonViewsAdminPanel_Button_TeamMembers.onClick.AddListener(OnButtonTeamMembersClicked);
        _sm.SalespersonViewsAdminPanel_Button_CompanyProducts.onClick.AddListener(OnButtonCompanyProductsClicked);
        _sm.SalespersonViewsAdminPanel_Button_CompanyName.onClick.AddListener(OnButtonCompanyNameClicked);
        _sm.SalespersonViewsAdminPanel_Button_CompanySettings.onClick.AddListener(OnButtonCompanySettingsClicked);
        
        Company company = new Company(_sm.AuthManager.User.CompanyId);

        // The lambda parameter shares its name with the field, so the field has to be written
        // through this.company.
        _sm.StartCoroutine(company.GetWithTask<Company>((Company company) =>
        {
            if (company == null)
            {
                string errorText = "Could not find company";
                Debug.LogError(errorText);
                _sm.Popup_ErrorMessagePopup.Display(errorText, 3);
                _sm.Back();
                return;
            }

            this.company = company;
            // A company with no Icon gets the default icon rather than keeping the cleared one.
            if (company.Icon != null) { _sm.SalespersonViewsAdminPanel_LogoIcon.SetIcon(company.Icon.GetFirebaseStoragePath(), company.Icon.GetLocalStoragePath(), company.Icon.FileDisplayName, null); }
            else { _sm.SalespersonViewsAdminPanel_LogoIcon.SetDefaultIcon(); }
            
            User user = new User();
            // Customers are limited to the user's company and UserType Customer;
            // recalculateFilterStrings is false for all three queries. An error here, or in either
            // query below, stops the whole run and leaves the state.
            UniTaskUtility.AddToList(user.GetAllWithTask<User>((List<User> customers) => { this.customers = customers; }, (string error) => { UniTaskUtility.StopRun(_sm); _sm.Back(); }, new() {{"CompanyId", _sm.AuthManager.User.CompanyId}, {"UserType", nameof(User.UserTypes.Customer)}}, recalculateFilterStrings: false));
            
            User user2 = new User();
            UniTaskUtility.AddToList(user2.GetAllWithTask<User>((List<User> salespeople) => { this.salespeople = salespeople; }, (string error) => { UniTaskUtility.StopRun(_sm); _sm.Back(); }, new() {{"CompanyId", _sm.AuthManager.User.CompanyId}, {"UserType", nameof(User.UserTypes.Salesperson)}}, recalculateFilterStrings: false));

            Product product = new Product();
            // Products are filtered by the CompanyId field against the loaded company's Id rather
            // than the user's CompanyId.
            UniTaskUtility.AddToList(product.GetAllWithTask<Product>((List<Product> products) => { this.products = products; }, (string error) => { UniTaskUtility.StopRun(_sm); _sm.Back(); }, companyIdFieldName: nameof(Product.CompanyId), id: company.Id, recalculateFilterStrings: false));

            // The three queries registered through AddToList are awaited together, and OnLoadAll
            // runs only after all of them succeed; Forget lets Enter return without awaiting.
            UniTaskUtility.WaitAllInParallel(_sm, onSuccess: OnLoadAll).Forget();
        }, (string error) =>
        {
            UniTaskUtility.StopRun(_sm);
            _sm.Back();
        }));
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        // StopRun is called first, as in the failure callbacks, so the run begun in Enter is ended
        // before the canvas is hidden and the listeners are removed.
        UniTaskUtility.StopRun(_sm);
        base.Exit();
        _sm.SalespersonViewsAdminPanel_Canvas.enabled = false;

        _sm.SalespersonViewsAdminPanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.SalespersonViewsAdminPanel_Button_Customers.onClick.RemoveListener(OnButtonCustomersClicked);
        _sm.SalespersonViewsAdminPanel_Button_TeamMembers.onClick.RemoveListener(OnButtonTeamMembersClicked);
        _sm.SalespersonViewsAdminPanel_Button_CompanyProducts.onClick.RemoveListener(OnButtonCompanyProductsClicked);
        _sm.SalespersonViewsAdminPanel_Button_CompanyName.onClick.RemoveListener(OnButtonCompanyNameClicked);
        _sm.SalespersonViewsAdminPanel_Button_CompanySettings.onClick.RemoveListener(OnButtonCompanySettingsClicked);
    }

    public override bool Validate()
    {
        return true;
    }

    public override void Display()
    {
        base.Display();
        // The counts come straight from the lists, so before a load or after Clear they read, for
        // example, "0 items", "0" and "0".
        _sm.SalespersonViewsAdminPanel_Text_CompanyProductsCount.text = products.Count.ToString() + " items";
        _sm.SalespersonViewsAdminPanel_Text_TeamMembersCount.text = salespeople.Count.ToString();
        _sm.SalespersonViewsAdminPanel_Text_ClientsCount.text = customers.Count.ToString();
        // After Clear sets company to null, the name field shows an empty string.
        _sm.SalespersonViewsAdminPanel_Text_CompanyName.text = (company != null ? company.Name : "");
    }

    public override void Clear()
    {
        base.Clear();
        customers.Clear();
        salespeople.Clear();
        products.Clear();
        // The lists are emptied in place and the company reference is dropped, so a later Display
        // shows zero counts and a blank name until the next load.
        company = null;
    }

    private void OnLoadAll()
    {
        App.AppManager.SetLoadingScreen(false);
        this.Display();
    }

    private void OnButtonBackClicked()
    {
        _sm.Back();
    }

    private void OnButtonTeamMembersClicked()
    {
        _sm.ChangeState(_sm.salespersonAdminMembersState);
    }

    private void OnButtonCustomersClicked()
    {
        _sm.ChangeState(_sm.salespersonAdminClientsState);
    }

    private void OnButtonCompanyProductsClicked()
    {
        _sm.ChangeState(_sm.salespersonAdminProductsState);
    }

    private void OnButtonCompanyNameClicked()
    {
        // The company's Id is passed to the name edit state so it knows which company to change.
        _sm.ChangeState(_sm.salespersonAdminAddEditCompanyNameState, company.Id);
    }

    private void OnButtonCompanySettingsClicked()
    {
        _sm.ChangeState(_sm.adminCompanySettingsState);
    }
}
