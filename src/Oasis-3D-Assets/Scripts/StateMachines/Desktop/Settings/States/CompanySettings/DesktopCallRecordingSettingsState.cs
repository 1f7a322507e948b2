/*
 * Lets the user view and change whether audio recording is allowed, holding the change on a toggle
 * until Save. Enter wires up the toggle and buttons, loads the current value from the signed-in
 * user and clears the change flag; Exit unhooks them all. The flag decides whether Back leaves
 * directly or asks for confirmation first. It also decides whether Save writes to the database or
 * just goes back.
 */
using App;
using Firebase.Firestore;
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace Desktop
{
    public class DesktopCallRecordingSettingsState : State
    {
        private DesktopStateMachine _sm;
        /// <summary>
        /// Set by any toggle change after Enter and reset at the end of Enter.
        /// </summary>
        private bool _isChangeMade;

        //=== CTOR ======================================================================
        public DesktopCallRecordingSettingsState(DesktopStateMachine stateMachine) : base("DesktopCallRecordingSettingsState", stateMachine) 
        {
            _sm = stateMachine;
        }

        //=== PUBLIC METHODS ======================================================================
        public override void Enter() 
        {
            base.Enter();
            
            _sm.CallRecording_Canvas.enabled = true;
            
            _sm.SideMenu.ShowMenu(true);
            
            _sm.CallRecording_AllowRecordToggle.onValueChanged.AddListener(OnToggleSelected);
            
            _sm.CallRecording_BackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.CallRecording_SaveButton.onClick.AddListener(OnSaveClick);
            
            // Set after the listener is hooked, so if the stored value differs from the toggle's
            // current state, OnToggleSelected runs and updates the labels.
            _sm.CallRecording_AllowRecordToggle.isOn = _sm.AuthManager.User.IsAllowedAudioRecording;
            
            // Must come after the toggle is set, because setting isOn can fire OnToggleSelected
            // and mark a change the user never made.
            _isChangeMade = false;
            
            AppManager.SetLoadingScreen(false);
        }

        public override void Exit() 
        {
            base.Exit();
            
            _sm.CallRecording_Canvas.enabled = false;
            
            _sm.CallRecording_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            _sm.CallRecording_AllowRecordToggle.onValueChanged.RemoveListener(OnToggleSelected);
            _sm.CallRecording_SaveButton.onClick.RemoveListener(OnSaveClick);
            
            AppManager.SetLoadingScreen(false);
        }

        public override bool Validate() 
        {
            return true;
        }

        //=== PRIVATE METHODS ======================================================================
        private void OnButtonBackClicked()
        {
            // With unsaved changes, a confirmation popup is given Back, which leaves without
            // writing, and OnSaveClick as its two actions.
            if(!_isChangeMade)
                _sm.Back();
            else
                _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Exit without saving", "Save and exit",
                    "Are you sure you want to leave, you'll loose all the changes you've done so far", _sm.Back,
                    OnSaveClick);
        }
        
        private void OnToggleSelected(bool isOn)
        {
            _isChangeMade = true;
            
            _sm.CallRecording_AllowedLabel.SetActive(isOn);
            _sm.CallRecording_NotAllowedLabel.SetActive(!isOn);
        }
        
        private void OnSaveClick()
        {
            // Nothing was changed, so leave without touching the database.
            if (!_isChangeMade)
            {
                _sm.Back();
                return;
            }

            // The in-memory user is updated before the save; the state goes back only in the
            // success callback or in OnFailure.
            _sm.AuthManager.User.IsAllowedAudioRecording = _sm.CallRecording_AllowRecordToggle.isOn;
            _sm.AuthManager.User.AddOrUpdateDb(_sm.Back, OnFailure);
        }

        /// <summary>
        /// Logs the error and shows it in the error popup, then still leaves the screen.
        /// </summary>
        private void OnFailure(string error)
        {
            var errorMsg = $"Could not save changes : {error}";
            Debug.LogError(errorMsg);
            _sm.Popup_ErrorMessagePopup.Display(errorMsg, 3f);
            _sm.Back();
        }
    }
}
