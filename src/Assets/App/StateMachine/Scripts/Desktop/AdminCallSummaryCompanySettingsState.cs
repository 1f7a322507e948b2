/*
 * Runs the admin screen that turns the company-wide call summary on or off with a single toggle.
 * Enter attaches the handlers, then fetches the user's company in a coroutine and shows its
 * IsCallSummaryEnabled value; Exit detaches them and hides the canvas. A toggle change marks the
 * screen as changed and swaps the enabled and disabled labels. Save and the save-and-exit path
 * both write the toggle value back through AddOrUpdateDb.
 */
using UnityEngine;
using UnityEngine.UI;
using App;

namespace Desktop
{
    public class DesktopAdminCallSummaryCompanySettingsState : global::Aldalix.FiniteStateMachine.State
    {
        private DesktopStateMachine _sm;
        private Company _company;
        private bool _isChangeMade = false;
        public DesktopAdminCallSummaryCompanySettingsState(DesktopStateMachine stateMachine) : base("DesktopAdminCallSummaryCompanySettingsState", stateMachine)
        {
            _sm = stateMachine;
        }

        #region State machine callbacks
        public override void Enter()
        {
            base.Enter();
            AppManager.SetLoadingScreen(true);
            // Here the listeners are attached before the fetch, so setting isOn below can already
            // fire OnToggleSelected and update the labels.
            _sm.AdminCallSummaryCompanySettings_Canvas.enabled = true;
            _sm.AdminCallSummaryCompanySettings_EndbleToggle.onValueChanged.AddListener(OnToggleSelected);
            _sm.AdminCallSummaryCompanySettings_BackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.AdminCallSummaryCompanySettings_SaveButton.onClick.AddListener(OnSaveClick);

            // The toggle shows off until the company arrives; if it was on, this line fires
            // OnToggleSelected.
            _sm.AdminCallSummaryCompanySettings_EndbleToggle.isOn = false;
            // Holds only the id until OnCompanyGet replaces it with the loaded instance.
            _company = new Company(_sm.AuthManager.User.CompanyId);
            _sm.StartCoroutine(_company.GetWithTask<Company>(OnCompanyGet, OnFailure));

        }

        public override void Exit()
        {
            base.Exit();

            _sm.AdminCallSummaryCompanySettings_Canvas.enabled = false;
            _sm.AdminCallSummaryCompanySettings_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.AdminCallSummaryCompanySettings_EndbleToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.AdminCallSummaryCompanySettings_SaveButton.onClick.RemoveListener(OnSaveClick);


            AppManager.SetLoadingScreen(false);
        }

        public override bool Validate()
        {
            return true;
        }

        public override void Clear()
        {
            base.Clear();
            _company = null;
        }

        #endregion

        #region Methods
        private void OnButtonBackClicked()
        {
            if (!_isChangeMade)
            {
                _sm.Back();
                return;
            }
            _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Exit without saving", "Save and exit", "Are you sure you want to leave, you'll loose all the changes you've done so far", _sm.Back, SaveAndExit);
        }
        private void OnToggleSelected(bool isOn)
        {
            _isChangeMade = true;
            // Exactly one of the two labels is active, and it matches the toggle.
            _sm.AdminCallSummaryCompanySettings_EnabledLabel.SetActive(isOn);
            _sm.AdminCallSummaryCompanySettings_DisabledLabel.SetActive(!isOn);
        }
        private void OnSaveClick()
        {
            if (!_isChangeMade)
            {
                return;
            }
            // Only this flag is copied in; the other company fields keep their loaded values.
            _company.IsCallSummaryEnabled = _sm.AdminCallSummaryCompanySettings_EndbleToggle.isOn;
            _company.AddOrUpdateDb(OnCompanyUpdated, OnFailure);
        }
        private void OnCompanyUpdated()
        {
            _isChangeMade = false;
            AppManager.SetLoadingScreen(false);
        }
        private void SaveAndExit()
        {
            _company.IsCallSummaryEnabled = _sm.AdminCallSummaryCompanySettings_EndbleToggle.isOn;
            _company.AddOrUpdateDb(_sm.Back, OnFailure);
        }
        /// <summary>
        /// Shared by the fetch and the save: either failure reports the raw error and goes back.
        /// </summary>
        private void OnFailure(string error)
        {
            Debug.LogError(error);
            _sm.Popup_ErrorMessagePopup.Display(error);
            _sm.Back();
        }


        private void OnCompanyGet(Company company)
        {
            _company = company;
            // If the loaded value differs from the toggle, this fires OnToggleSelected, which
            // corrects the labels but also sets the change flag, so the flag is cleared next.
            _sm.AdminCallSummaryCompanySettings_EndbleToggle.isOn = _company.IsCallSummaryEnabled;
            _isChangeMade = false;
            AppManager.SetLoadingScreen(false);
        }
        #endregion
    }
}
