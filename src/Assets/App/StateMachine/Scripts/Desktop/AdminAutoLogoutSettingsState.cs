/*
 * Runs the admin screen that picks a company's automatic logout time from four toggles: never, 15
 * minutes, 30 minutes or one hour. Enter fetches the user's company in a coroutine, mirrors its
 * AutoLogoutTime onto the toggles, and only then attaches the button and toggle handlers; Exit
 * detaches them and hides the canvas. Any toggle change sets _isChangeMade, which decides whether
 * Back leaves at once or asks first, and whether Save writes anything. Saving copies the toggle
 * state into _company, restarts the logout listener and writes the company to the database.
 */
using UnityEngine.UI;
using UnityEngine;
using App;

namespace Desktop
{
    public class DesktopAdminAutoLogoutSettingsState : global::Aldalix.FiniteStateMachine.State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Holds the company being edited. Enter replaces it with the fetched instance before any
        /// handler is attached, so save handlers never run against this placeholder.
        /// </summary>
        private Company _company = new Company();
        /// <summary>
        /// True once any toggle has fired since the last load or successful save; Enter and
        /// OnCompanyUpdated reset it.
        /// </summary>
        private bool _isChangeMade = false;
        public DesktopAdminAutoLogoutSettingsState(DesktopStateMachine stateMachine) : base("DesktopAdminAutoLogoutSettingsState", stateMachine)
        {
            _sm = stateMachine;
        }
        #region State machine callbacks
        public override void Enter()
        {
            // The loading screen stays up until the fetch succeeds and the toggles are populated.
            AppManager.SetLoadingScreen(true);
            base.Enter();
            _isChangeMade = false;

            // Only the id is set here, as the lookup key; the loaded instance arrives in the
            // callback and is kept instead of this one.
            Company companyCache = new Company(_sm.AuthManager.User.CompanyId);
            _sm.StartCoroutine(companyCache.GetWithTask<Company>(
                delegate (Company company)
                {
                    // A null result is treated as failure: report it and go back without showing
                    // the screen.
                    if (company == null)
                    {
                        string error = "Could not find company";
                        Debug.LogError(error);
                        _sm.Popup_ErrorMessagePopup.Display(error);
                        _sm.Back();
                        return;
                    }
                    _company = company;
                    // The toggles are set from the stored value before the listeners are attached,
                    // so filling them in does not count as a change. A stored value matching none
                    // of the four leaves every toggle off.
                    _sm.AdminAutoLogoutSettings_NeverToggle.isOn = company.AutoLogoutTime == AutoLogoutSettings.Never;
                    _sm.AdminAutoLogoutSettings_15MinToggle.isOn = company.AutoLogoutTime == AutoLogoutSettings.Minutes15;
                    _sm.AdminAutoLogoutSettings_30MinToggle.isOn = company.AutoLogoutTime == AutoLogoutSettings.Minutes30;
                    _sm.AdminAutoLogoutSettings_1HToggle.isOn = company.AutoLogoutTime == AutoLogoutSettings.Hour;

                    _sm.AdminAutoLogoutSettings_Canvas.enabled = true;
                    // Handlers are attached only after a successful load.
                    _sm.AdminAutoLogoutSettings_BackButton.onClick.AddListener(OnButtonBackClicked);
                    _sm.AdminAutoLogoutSettings_SaveButton.onClick.AddListener(OnSaveClick);
                    _sm.AdminAutoLogoutSettings_NeverToggle.onValueChanged.AddListener(OnToggleSelected);
                    _sm.AdminAutoLogoutSettings_15MinToggle.onValueChanged.AddListener(OnToggleSelected);
                    _sm.AdminAutoLogoutSettings_30MinToggle.onValueChanged.AddListener(OnToggleSelected);
                    _sm.AdminAutoLogoutSettings_1HToggle.onValueChanged.AddListener(OnToggleSelected);
                    AppManager.SetLoadingScreen(false);
                },
                delegate (string error)
                {
                    // A fetch error goes back silently, with no popup.
                    _sm.Back();
                })
            );
        }

        public override void Exit()
        {
            base.Exit();

            AppManager.SetLoadingScreen(false);
            _sm.AdminAutoLogoutSettings_Canvas.enabled = false;
            _sm.AdminAutoLogoutSettings_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.AdminAutoLogoutSettings_SaveButton.onClick.RemoveListener(OnSaveClick);
            _sm.AdminAutoLogoutSettings_NeverToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.AdminAutoLogoutSettings_15MinToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.AdminAutoLogoutSettings_30MinToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.AdminAutoLogoutSettings_1HToggle.onValueChanged.RemoveListener(OnToggleSelected);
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
            // With unsaved changes, the popup offers leaving at once through _sm.Back, which
            // discards the edits, or SaveAndExit.
            _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Exit without saving", "Save and exit", "Are you sure you want to leave, you'll loose all the changes you've done so far", _sm.Back, SaveAndExit);
        }
        private void SaveAndExit()
        {
            // SaveAndExit goes back only after the database write succeeds; a failed write goes
            // through OnFailure, which also goes back.
            HandleTogglesInput();
            _company.AddOrUpdateDb(_sm.Back, OnFailure);
        }
        /// <summary>
        /// Any value change counts, including a toggle turning off; the new value is never compared
        /// with the stored one.
        /// </summary>
        private void OnToggleSelected(bool isOn)
        {
            _isChangeMade = true;
        }
        private void OnSaveClick()
        {
            // With nothing changed, Save does nothing and the screen stays open.
            if (!_isChangeMade)
            {
                return;
            }
            HandleTogglesInput();
            _company.AddOrUpdateDb(OnCompanyUpdated, OnFailure);
        }
        /// <summary>
        /// The checks run in order, so the last toggle that is on wins: if Never and 30 min are
        /// both on, the result is Minutes30. If none is on, the loaded value is kept.
        /// </summary>
        private void HandleTogglesInput()
        {
            if (_sm.AdminAutoLogoutSettings_NeverToggle.isOn)
            {
                _company.AutoLogoutTime = AutoLogoutSettings.Never;
            }
            if (_sm.AdminAutoLogoutSettings_15MinToggle.isOn)
            {
                _company.AutoLogoutTime = AutoLogoutSettings.Minutes15;
            }
            if (_sm.AdminAutoLogoutSettings_30MinToggle.isOn)
            {
                _company.AutoLogoutTime = AutoLogoutSettings.Minutes30;
            }
            if (_sm.AdminAutoLogoutSettings_1HToggle.isOn)
            {
                _company.AutoLogoutTime = AutoLogoutSettings.Hour;
            }
            // The listener restarts with the chosen time before the database write is attempted,
            // so the new time applies locally even if the save then fails.
            _sm.AutoLogoutManager.StartListening(_company.AutoLogoutTime);
        }

        private void OnCompanyUpdated()
        {
            // Clearing the flag lets a later Back leave without the confirmation popup.
            _isChangeMade = false;
            AppManager.SetLoadingScreen(false);
        }

        private void OnFailure(string error)
        {
            string errorMessage = "Could not save changes : " + error;
            Debug.LogError(errorMessage);
            _sm.Popup_ErrorMessagePopup.Display(errorMessage);
            // A failed save also leaves the screen.
            _sm.Back();
        }
        #endregion
    }
}
