/*
 * Lets the admin choose one default project-overview call-to-action and saves it on the company.
 * Enter clears the scroller, wires the buttons and fetches the company. The fetched record fills
 * the scroller and preselects its stored default. Next reads the selection from the scroller,
 * rejects a value below 1, saves it and returns to the CTA settings state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using App;
using EnhancedScrollerDemos.SuperSimpleDemo;
using Aldalix.FiniteStateMachine;

/// <summary>
/// Handles all screen and data logic
/// </summary>

namespace Desktop
{
    public class DesktopAdminProjectOverviewDefaultCTAState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Holds the chosen option; Next overwrites it with the scroller's current value before
        /// saving.
        /// </summary>
        private ProjectCTA _selectedOption;
        Company _company = new Company();
        public DesktopAdminProjectOverviewDefaultCTAState(DesktopStateMachine stateMachine) : base("DesktopAdminProjectOverviewDefaultCTAState", stateMachine) {
            _sm = stateMachine;
        }
        public override void Enter()
        {
            base.Enter();
            _sm.SideMenu.ShowMenu(true);
            _sm.AdminCompanyProjectDefaultCTA_Canvas.enabled = true;
            // Emptied until the company arrives.
            _sm.AdminCompanyProjectDefaultCTA_Scroller.SetList(null);
            _sm.AdminCompanyProjectDefaultCTA_Scroller.SetSelectDelegate(OnSelectOption);
            _sm.AdminCompanyProjectDefaultCTA_BackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.AdminCompanyProjectDefaultCTA_NextButton.onClick.AddListener(OnNextButton);
            
            Company company = new Company(_sm.AuthManager.User.CompanyId);
            AppManager.SetLoadingScreen(true);
            _sm.StartCoroutine(company.GetWithTask<Company>(OnCompanyFound, OnCompanyFailed, false, false));
        }

        public override void Exit()
        {
            base.Exit();
            _sm.AdminCompanyProjectDefaultCTA_Canvas.enabled = false;
            _sm.AdminCompanyProjectDefaultCTA_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.AdminCompanyProjectDefaultCTA_NextButton.onClick.RemoveListener(OnNextButton);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Clear()
        {
            base.Clear();
            _company = null;
            _selectedOption = 0;
        }

        void OnButtonBackClicked()
        {
            _sm.Back();
        }

        void OnNextButton()
        {
            // The value is taken from the scroller at click time, so the result does not depend on
            // OnSelectOption having run.
            _selectedOption = _sm.AdminCompanyProjectDefaultCTA_Scroller.GetSelectedValue();
            // Values below 1 mean no default was chosen, so nothing is saved.
            if((int) _selectedOption < 1) {
                _sm.Popup_ErrorMessagePopup.Display("Please, choose default option");
                return;
            }

            // Only the default field is set here, on the cached company fetched in Enter.
            _company.DefaultProjectOverviewCta = (int) _selectedOption;
            _company.AddOrUpdateDb(new FirestoreCollection.OnAddedSuccess(GoToNextState), OnFailure);
        }

        void GoToNextState()
        {
            AppManager.SetLoadingScreen(false);
            // Runs only after a successful write and returns to the CTA settings state with these
            // arguments.
            _sm.ChangeState(_sm.adminProjectOverviewCTASettings, true, true, false);
        }

        void OnSelectOption(ProjectCTA option)
        {
            _selectedOption = option;
        }

        void OnCompanyFound(Company foundCompany)
        {
            AppManager.SetLoadingScreen(false);
            // A null company is handled like a failed fetch.
            if(foundCompany == null) {
                OnCompanyFailed("Could not find company");
                return;
            }
            _company = foundCompany;

            _selectedOption = (ProjectCTA) _company.DefaultProjectOverviewCta;

            _sm.AdminCompanyProjectDefaultCTA_Scroller.SetList(foundCompany);
            // Preselects the stored default so an unchanged screen saves the same value.
            _sm.AdminCompanyProjectDefaultCTA_Scroller.SelectDefaultValue(_company.DefaultProjectOverviewCta);
        }

        void OnCompanyFailed(string error)
        {
            Debug.LogError(error);
            _sm.Popup_ErrorMessagePopup.Display(error);
            _sm.Back();
        }

        void OnFailure(string error)
        {
            string errorMessage = "Could not save changes : " + error;
            Debug.LogError(errorMessage);
            _sm.Popup_ErrorMessagePopup.Display(errorMessage);
            _sm.Back();
        }
    }
}
