/*
 * Edits which project-overview call-to-action options the company allows, stored as combined bit
 * flags. A bool parameter chooses view or edit mode. The same state is entered in edit mode from
 * its own Next button and is later re-entered from the default-CTA screen. Enter fetches the
 * company, and the scroller is filled with its options in the current mode. Selection callbacks
 * set or clear bits in the flags, and in edit mode Next saves them and moves to the default-CTA
 * screen.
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
    public class DesktopAdminProjectOverviewCTASettingsState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Read from the first entry parameter; false when no parameters are passed.
        /// </summary>
        private bool _editMode;
        /// <summary>
        /// Bit set of the chosen options, loaded from the company's stored integer and updated by
        /// OnSelectOption.
        /// </summary>
        private ProjectCTA _selectedOption;
        Company _company = new Company();

        public DesktopAdminProjectOverviewCTASettingsState(DesktopStateMachine stateMachine) : base("DesktopAdminProjectOverviewCTASettingsState", stateMachine) {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            
            _editMode = parameters.Length > 0 ? (bool) parameters[0] : false;
            // In edit mode the button saves and continues, so its label reads "Next"; otherwise it
            // switches to editing and reads "Edit".
            _sm.AdminCompanyProjectCTASettings_NextButtonLabel.text = _editMode ? "Next" : "Edit";
            _sm.SideMenu.ShowMenu(true);
            _sm.AdminCompanyProjectCTASettings_Canvas.enabled = true;
            // Emptied until the company arrives.
            _sm.AdminCompanyProjectCTASettings_Scroller.SetList(null, _editMode);
            _sm.AdminCompanyProjectCTASettings_Scroller.SetSelectDelegate(OnSelectOption);
            _sm.AdminCompanyProjectCTASettings_BackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.AdminCompanyProjectCTASettings_NextButton.onClick.AddListener(OnNextButton);

            Company company = new Company(_sm.AuthManager.User.CompanyId);
            AppManager.SetLoadingScreen(true);
            // OnCompanyFound fills the scroller and the flags, and OnCompanyFailed goes back.
            _sm.StartCoroutine(company.GetWithTask<Company>(OnCompanyFound, OnCompanyFailed, false, false));
        }

        public override void Exit()
        {
            base.Exit();
            _sm.AdminCompanyProjectCTASettings_Canvas.enabled = false;
            _sm.AdminCompanyProjectCTASettings_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.AdminCompanyProjectCTASettings_NextButton.onClick.RemoveListener(OnNextButton);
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
            // set variable to allow next button label show edit
            if(_editMode) 
            {
                // Changes the parameters of the state on top of the history so it is entered in
                // view mode after Back.
                _sm.GetHistory().Peek().parameters = new object[] { false };
            }
            _sm.Back();
        }

        void OnNextButton()
        {
            if(_editMode) {
                // A value below 1 means no bit is set.
                int selectedOption = (int) _selectedOption;
                if(selectedOption < 1) {
                    _sm.Popup_ErrorMessagePopup.Display("Please, choose at least one option");
                    return;
                }

                _company.AllowedProjectOverviewCta = selectedOption;
                _company.AddOrUpdateDb(new FirestoreCollection.OnAddedSuccess(GoToNextState), OnFailure);
            } else
                _sm.ChangeState(_sm.adminProjectOverviewCTASettings, false, true, true);
        }

        void GoToNextState()
        {
            // Runs only after a successful write, then continues to choosing a default among the
            // allowed options.
            AppManager.SetLoadingScreen(false);
            _sm.ChangeState(_sm.adminProjectOverviewDefaultCTA);
        }

        void OnSelectOption(ProjectCTA option, bool selected)
        {
            UnityEngine.Debug.Log($"Selected option was {(int)_selectedOption} selected {selected}");
            // A selection sets the option's bit if it is clear: 5 (0101) with option 2 selected
            // becomes 7. Otherwise a set bit is cleared: 7 with option 1 given becomes 6.
            if(selected && (_selectedOption & option) == 0) {
                _selectedOption |= option;
                UnityEngine.Debug.Log($"Selected option become {(int)_selectedOption}");
            } else if((_selectedOption & option) != 0) {
                _selectedOption = (_selectedOption & ~option);
                UnityEngine.Debug.Log($"Selected option become {(int)_selectedOption}");
            }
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

            // The stored integer is read back as flags so later selections combine with the saved
            // set.
            _selectedOption = (ProjectCTA) _company.AllowedProjectOverviewCta;
            _sm.AdminCompanyProjectCTASettings_Scroller.SetList(foundCompany, _editMode);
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
