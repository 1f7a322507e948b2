/*
 * Builds the admin panel summary for the signed-in user's company. Enter first fetches the company
 * and sets its logo. Inside that callback it queues three list loads: customers, salespeople and
 * products. When all three finish, Display shows their counts and the company name. If the company
 * fetch or any list load fails, the pending runs are stopped and the state goes back. Exit also
 * stops pending runs, so loads started for this visit cannot complete after leaving.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Aldalix;

namespace Desktop
{
    public class DesktopAdminsPanelState : Aldalix.FiniteStateMachine.State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Starts as an empty company so Display works before loading. Clear sets it to null, and
        /// Display handles that case.
        /// </summary>
        private App.Company company = new App.Company();
        private List<App.User> customers = new List<App.User>();
        private List<App.User> salespeople = new List<App.User>();
        private List<App.Product> products = new List<App.Product>();

        public DesktopAdminsPanelState(DesktopStateMachine stateMachine) : base("DesktopAdminsPanelState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            App.AppManager.SetLoadingScreen(true);

            // Clears the previous logo so a stale icon is not shown while the company loads.
            _sm.SalespersonViewsAdminPanel_LogoIcon.ClearIcon();

            _sm.SalespersonViewsAdminPanel_Canvas.enabled = true;
            _sm.SalespersonViewsAdminPanel_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminPanel_Button_Customers.onClick.AddListener(OnButtonCustomersClicked);
            _sm.SalespersonViewsAdminPanel_Button_TeamMembers.onClick.AddListener(OnButtonTeamMembersClicked);
            _sm.SalespersonViewsAdminPanel_Button_CompanyProducts.onClick.AddListener(OnButtonCompanyProductsClicked);
            _sm.SalespersonViewsAdminPanel_Button_CompanyName.onClick.AddListener(OnButtonCompanyNameClicked);
            _sm.SalespersonViewsAdminPanel_Button_CompanySettings.onClick.AddListener(OnButtonCompanySettingsClicked);

            var companyId = _sm.AuthManager.User.CompanyId;
            // A fresh object used only to issue the fetch; the field is set from the callback's
            // result.
            App.Company company = new App.Company(companyId);

            _sm.StartCoroutine(company.GetWithTask<App.Company>((company) =>
            {
                if (company == null)
                {
                    const string error = "Could not find company";
                    Debug.LogError(error);
                    _sm.Popup_ErrorMessagePopup.Display(error);
                    _sm.Back();
                    return;
                }

                this.company = company;

                // Uses the company's stored icon when it has one, and the default logo otherwise.
                if (company.Icon != null)
                {
                    _sm.SalespersonViewsAdminPanel_LogoIcon.SetIcon(company.Icon.GetFirebaseStoragePath(),
                        company.Icon.GetLocalStoragePath(), company.Icon.FileDisplayName);
                }
                else
                {
                    _sm.SalespersonViewsAdminPanel_LogoIcon.SetDefaultIcon();
                }


                App.User customer = new App.User();
                // Each success callback replaces the whole field list, so counts come from the
                // latest load rather than accumulating.
                Action<List<App.User>> loadCustomers = (customers) => { this.customers = customers; };
                // A failure in any one of the three loads stops every queued run and goes back, so
                // a partial summary is never shown.
                Action<string> loadCustomersFailure = (error) =>
                {
                    _sm.StopRun();
                    _sm.Back();
                };

                // Customers and salespeople come from the same user query, filtered by company id
                // and by the UserType enum name.
                var customerFilters = new Dictionary<string, string>
                {
                    { "CompanyId", _sm.AuthManager.User.CompanyId },
                    { "UserType", Enum.GetName(typeof(App.User.UserTypes), App.User.UserTypes.Customer) }
                };

                // Queued loads do not wait on each other; they are collected for WaitAllInParallel
                // below.
                UniTaskUtility.AddToList(customer.GetAllWithTask<App.User>(loadCustomers, loadCustomersFailure, customerFilters));

                App.User salesperson = new App.User();
                Action<List<App.User>> loadSalespeople = (salespeople) => { this.salespeople = salespeople; };
                Action<string> loadSalespeopleFailure = (error) =>
                {
                    _sm.StopRun();
                    _sm.Back();
                };
                var filters = new Dictionary<string, string>
                {
                    { "CompanyId", _sm.AuthManager.User.CompanyId },
                    { "UserType", Enum.GetName(typeof(App.User.UserTypes), App.User.UserTypes.Salesperson) }
                };

                UniTaskUtility.AddToList(salesperson.GetAllWithTask<App.User>(loadSalespeople, loadSalespeopleFailure, filters));

                App.Product product = new App.Product();
                Action<List<App.Product>> loadProducts = (products) => { this.products = products; };
                Action<string> loadProductsFailure = (error) =>
                {
                    _sm.StopRun();
                    _sm.Back();
                };
                // Products are matched on the "CompanyId" field against the fetched company's id.
                UniTaskUtility.AddToList(product.GetAllWithTask<App.Product>(loadProducts, loadProductsFailure, company.Id,
                    "CompanyId", false));
                // OnLoadAll runs once every queued load has finished; the returned task is not
                // awaited here.
                _sm.WaitAllInParallel(OnLoadAll).Forget();
            }, (error) =>
            {
                _sm.StopRun();
                _sm.Back();
            }));
        }

        public override void Exit()
        {
            // Stops pending loads before leaving, so their callbacks cannot go back from whatever
            // state comes next.
            _sm.StopRun();
            base.Exit();
            _sm.SalespersonViewsAdminPanel_Canvas.enabled = false;
            _sm.SalespersonViewsAdminPanel_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.SalespersonViewsAdminPanel_Button_Customers.onClick.RemoveListener(OnButtonCustomersClicked);
            _sm.SalespersonViewsAdminPanel_Button_TeamMembers.onClick.RemoveListener(OnButtonTeamMembersClicked);
            _sm.SalespersonViewsAdminPanel_Button_CompanyProducts.onClick.RemoveListener(
                OnButtonCompanyProductsClicked);
            _sm.SalespersonViewsAdminPanel_Button_CompanyName.onClick.RemoveListener(OnButtonCompanyNameClicked);
            _sm.SalespersonViewsAdminPanel_Button_CompanySettings.onClick.RemoveListener(
                OnButtonCompanySettingsClicked);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Display()
        {
            base.Display();
            // Shows the product count labelled as categories, for example "3 categories" for three
            // loaded products.
            _sm.SalespersonViewsAdminPanel_Text_CompanyProductsCount.text = products.Count + " categories";
            _sm.SalespersonViewsAdminPanel_Text_TeamMembersCount.text = salespeople.Count.ToString();
            _sm.SalespersonViewsAdminPanel_Text_ClientsCount.text = customers.Count.ToString();
            _sm.SalespersonViewsAdminPanel_Text_CompanyName.text = company != null ? company.Name : "";
        }

        public override void Clear()
        {
            base.Clear();
            customers.Clear();
            salespeople.Clear();
            products.Clear();
            company = null;
        }

        private void OnLoadAll()
        {
            App.AppManager.SetLoadingScreen(false);
            Display();
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnButtonTeamMembersClicked()
        {
            // Team and clients screens receive a one-element array holding true.
            _sm.ChangeState(_sm.salespersonTeamState, new object[] { true });
        }

        private void OnButtonCustomersClicked()
        {
            _sm.ChangeState(_sm.salespersonClientsState, new object[] { true });
        }

        private void OnButtonCompanyProductsClicked()
        {
            _sm.ChangeState(_sm.salespersonAdminProductsState);
        }

        private void OnButtonCompanyNameClicked()
        {
            // Opens the company name editor for the loaded company's id.
            _sm.ChangeState(_sm.salespersonAdminAddEditCompanyNameState, company.Id);
        }

        private void OnButtonCompanySettingsClicked()
        {
            _sm.ChangeState(_sm.adminCompanySettingsState);
        }
    }
}
