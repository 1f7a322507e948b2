/*
 * Loads the signed-in user's company, shows its overdue-activity threshold as one of four hour
 * toggles, and writes the choice back to the company record. Enter fetches the company through a
 * coroutine and wires the buttons and toggles only after the fetch succeeds, and Exit unwires
 * them. Any toggle change sets a shared dirty flag. The flag decides whether Back leaves at once
 * or asks to save first, and whether Save writes anything. Both save paths copy the toggle state
 * into the cached company before writing it.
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
    public class DesktopAdminOverdueActivitiesSettingsState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// True once any toggle has changed since the screen loaded or was last saved; reset by
        /// Enter and by a successful Save.
        /// </summary>
        private bool _isChangeMade;
        /// <summary>
        /// Cached company that the save paths change and write back; replaced by the fetched record
        /// in Enter and set to null by Clear.
        /// </summary>
        Company _company = new Company();
        public DesktopAdminOverdueActivitiesSettingsState(DesktopStateMachine stateMachine) : base("DesktopAdminOverdueActivitiesSettingsState", stateMachine) {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            // The loading screen stays up until the company arrives, and it is hidden in the
            // success callback.
            AppManager.SetLoadingScreen(true);
            base.Enter();
            
            // Reset before the fetch so a flag left from an earlier visit cannot trigger the
            // unsaved-changes prompt.
            _isChangeMade = false;
            Company company = new Company(_sm.AuthManager.User.CompanyId);
            _sm.StartCoroutine(company.GetWithTask<Company>((foundCompany) =>
            {
                // A missing company is handled like a failed fetch: the error is logged and shown,
                // and the state goes back.
                if(foundCompany == null)
                {
                    string error = "Could not find company";
                    Debug.LogError(error);
                    _sm.Popup_ErrorMessagePopup.Display(error);
                    _sm.Back();
                    return;
                }
                this._company = foundCompany;

                // The toggles are set here, before their listeners are added below, so this
                // initial load does not set the dirty flag.
                _sm.AdminOverdueActivitiesSettings_12HToggle.isOn = foundCompany.ActivityLateTime == LateActivitySettings.Hours12;
                _sm.AdminOverdueActivitiesSettings_24HToggle.isOn = foundCompany.ActivityLateTime == LateActivitySettings.Hours24;
                _sm.AdminOverdueActivitiesSettings_48HToggle.isOn = foundCompany.ActivityLateTime == LateActivitySettings.Hours48;
                _sm.AdminOverdueActivitiesSettings_72HToggle.isOn = foundCompany.ActivityLateTime == LateActivitySettings.Hours72;
                
                _sm.AdminOverdueActivitiesSettings_Canvas.enabled = true;
                
                _sm.AdminOverdueActivitiesSettings_BackButton.onClick.AddListener(OnButtonBackClicked);
                _sm.AdminOverdueActivitiesSettings_SaveButton.onClick.AddListener(OnSaveClick);
                // Every toggle shares one handler, which only records that something changed.
                _sm.AdminOverdueActivitiesSettings_12HToggle.onValueChanged.AddListener(OnToggleSelected);
                _sm.AdminOverdueActivitiesSettings_24HToggle.onValueChanged.AddListener(OnToggleSelected);
                _sm.AdminOverdueActivitiesSettings_48HToggle.onValueChanged.AddListener(OnToggleSelected);
                _sm.AdminOverdueActivitiesSettings_72HToggle.onValueChanged.AddListener(OnToggleSelected);
                AppManager.SetLoadingScreen(false);
            }, (error) =>
            {
                // On a fetch error the state goes back without a message.
                _sm.Back();
            }, false, false));
        }

        public override void Exit()
        {
            base.Exit();
            AppManager.SetLoadingScreen(false);
            _sm.AdminOverdueActivitiesSettings_Canvas.enabled = false;
            // Enter adds these listeners on every visit, so they must be removed here or the
            // handlers would run once per visit.
            _sm.AdminOverdueActivitiesSettings_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.AdminOverdueActivitiesSettings_SaveButton.onClick.RemoveListener(OnSaveClick);
            
            _sm.AdminOverdueActivitiesSettings_12HToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.AdminOverdueActivitiesSettings_24HToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.AdminOverdueActivitiesSettings_48HToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.AdminOverdueActivitiesSettings_72HToggle.onValueChanged.RemoveListener(OnToggleSelected);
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

        void OnButtonBackClicked()
        {
            // With no pending change, Back leaves at once without asking.
            if(!_isChangeMade)
            {
                _sm.Back();
                return;
            }
            // The cancel button leaves without saving and the confirm button runs SaveAndExit.
            _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Exit without saving", "Save and exit", "Are you sure you want to leave, you'll loose all the changes you've done so far",
                new ConfirmationPopup.CancelButtonPress(_sm.Back), new ConfirmationPopup.ConfirmButtonPress(SaveAndExit), true);
        }

        void OnToggleSelected(bool isOn) {
            // Both switching on and switching off count, so the flag stays set even if the user
            // returns to the original toggle.
            _isChangeMade = true;
        }

        /// <summary>
        /// Saves and then goes back only once the write succeeds; a failed write goes through
        /// OnFailure, which also goes back.
        /// </summary>
        void SaveAndExit() {
            HandleTogglesInput();
            _company.AddOrUpdateDb(new FirestoreCollection.OnAddedSuccess(_sm.Back), OnFailure);
        }

        void OnSaveClick() {
            // Without a change, Save does nothing and no database write is made.
            if(!_isChangeMade)
                return;
            HandleTogglesInput();
            // The state stays on this screen after saving, and OnCompanyUpdated clears the dirty
            // flag.
            _company.AddOrUpdateDb(new FirestoreCollection.OnAddedSuccess(OnCompanyUpdated), OnFailure);
        }

        /// <summary>
        /// Each later check overwrites an earlier one, so if several toggles are on, the longest
        /// wins. For example, 24H and 72H both on gives Hours72. If no toggle is on,
        /// ActivityLateTime keeps its previous value.
        /// </summary>
        void HandleTogglesInput() {
            if(_sm.AdminOverdueActivitiesSettings_12HToggle.isOn == true) {
                _company.ActivityLateTime = LateActivitySettings.Hours12;
            }
            if (_sm.AdminOverdueActivitiesSettings_24HToggle.isOn == true)
            {
                _company.ActivityLateTime = LateActivitySettings.Hours24;
            }
            if (_sm.AdminOverdueActivitiesSettings_48HToggle.isOn == true)
            {
                _company.ActivityLateTime = LateActivitySettings.Hours48;
            }
            if (_sm.AdminOverdueActivitiesSettings_72HToggle.isOn == true)
            {
                _company.ActivityLateTime = LateActivitySettings.Hours72;
            }
        }

        /// <summary>
        /// Every save failure shows the error and then leaves the screen.
        /// </summary>
        void OnFailure(string error) {
            string errorMessage = "Could not save changes : " + error;
            Debug.LogError(errorMessage);
            _sm.Popup_ErrorMessagePopup.Display(errorMessage);
            _sm.Back();
        } 

        void OnCompanyUpdated() {
            // Clearing the flag lets a later Back leave without the save prompt.
            _isChangeMade = false;
            AppManager.SetLoadingScreen(false);
        }
    }
}
