/*
 * Manages a settings screen with one saved preference, audio recording, stored on the user record.
 * It also mirrors the microphone, camera and notification permissions reported by
 * PermissionManager. Enter fills the toggles, subscribes to the focus event so the three system
 * toggles are read again, and wires every toggle and info button; Exit removes each subscription.
 * Only the recording toggle marks the screen as changed. Save writes that value to the database
 * and restores the old value on failure, and Back asks for confirmation when a change is pending.
 */
using Cysharp.Threading.Tasks;
using UnityEngine.Events;
using Aldalix.FiniteStateMachine;

namespace App
{
    public class PermissionsSettingsState : State
    {
        private AppStateMachine _sm = null;
        
        /// <summary>
        /// Set only by the recording toggle and reset on each Enter; Back and Save both skip their
        /// work while it is false.
        /// </summary>
        private bool _isChangeMade;

        public PermissionsSettingsState(AppStateMachine stateMachine) : base("PermissionsSettingsState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            _sm.permissions_Canvas.enabled = true;
            _isChangeMade = false;

            _sm.permissions_BackButton.onClick.AddListener(OnButtonBackClicked);
            _sm.permissions_SaveButton.onClick.AddListener(OnSaveClick);
            
            // Initial values are set before the value-changed listeners are attached, so filling
            // the toggles here cannot reach OnToggleSelected and mark the screen as changed.
            SetPermissionsValues();
            
            // A method group is subscribed, so the -= in Exit removes the same delegate.
            _sm.PermissionManager.ApplicationFocused += RefreshSystemPermissions;
            
            _sm.permissions_AllowRecordToggle.Toggle.onValueChanged.AddListener(OnToggleSelected);
            
            // These three toggles never mark a change; flipping any of them only triggers a fresh
            // read of the three system permissions through PermissionManager.
            _sm.permissions_AllowMicrophoneToggle.Toggle.onValueChanged.AddListener(OpenAppSettings);
            _sm.permissions_AllowCameraToggle.Toggle.onValueChanged.AddListener(OpenAppSettings);
            _sm.permissions_AllowNotificationsToggle.Toggle.onValueChanged.AddListener(OpenAppSettings);
            
            _sm.permissions_AllowRecordToggle.InfoButton.onClick.AddListener(OnRecordInfoButtonClicked);
            _sm.permissions_AllowMicrophoneToggle.InfoButton.onClick.AddListener(OnMicrophoneInfoButtonClicked);
            _sm.permissions_AllowCameraToggle.InfoButton.onClick.AddListener(OnCameraInfoButtonClicked);
            _sm.permissions_AllowNotificationsToggle.InfoButton.onClick.AddListener(OnNotificationsInfoButtonClicked);
            _sm.permissions_AllowGalleryToggle.InfoButton.onClick.AddListener(OnGalleryInfoButtonClicked);
            _sm.permissions_AllowFilesToggle.InfoButton.onClick.AddListener(OnFilesInfoButtonClicked);
            
            // The loading screen is hidden on both Enter and Exit of this state.
            AppManager.SetLoadingScreen(false);
        }

        public override void Exit()
        {
            base.Exit();
            _sm.permissions_Canvas.enabled = false;
            
            _sm.PermissionManager.ApplicationFocused -= RefreshSystemPermissions;
            
            _sm.permissions_BackButton.onClick.RemoveListener(OnButtonBackClicked);
            
            _sm.permissions_AllowRecordToggle.Toggle.onValueChanged.RemoveListener(OnToggleSelected);
            
            _sm.permissions_AllowMicrophoneToggle.Toggle.onValueChanged.RemoveListener(OpenAppSettings);
            _sm.permissions_AllowCameraToggle.Toggle.onValueChanged.RemoveListener(OpenAppSettings);
            _sm.permissions_AllowNotificationsToggle.Toggle.onValueChanged.RemoveListener(OpenAppSettings);
            
            _sm.permissions_AllowRecordToggle.InfoButton.onClick.RemoveListener(OnRecordInfoButtonClicked);
            _sm.permissions_AllowMicrophoneToggle.InfoButton.onClick.RemoveListener(OnMicrophoneInfoButtonClicked);
            _sm.permissions_AllowCameraToggle.InfoButton.onClick.RemoveListener(OnCameraInfoButtonClicked);
            _sm.permissions_AllowNotificationsToggle.InfoButton.onClick.RemoveListener(OnNotificationsInfoButtonClicked);
            _sm.permissions_AllowGalleryToggle.InfoButton.onClick.RemoveListener(OnGalleryInfoButtonClicked);
            _sm.permissions_AllowFilesToggle.InfoButton.onClick.RemoveListener(OnFilesInfoButtonClicked);
            
            _sm.permissions_SaveButton.onClick.RemoveListener(OnSaveClick);
            
            AppManager.SetLoadingScreen(false);
        }

        public override bool Validate()
        {
            bool isValid = true;

            return isValid;
        }

        private void SetPermissionsValues()
        {
            _sm.permissions_AllowRecordToggle.SetValue(_sm.AuthManager.User.IsAllowedAudioRecording);
            RefreshSystemPermissions();
        }
        
        private void RefreshSystemPermissions()
        {
	        _sm.permissions_AllowMicrophoneToggle.SetValue(_sm.PermissionManager.IsMicrophoneGranted());
	        _sm.permissions_AllowCameraToggle.SetValue(_sm.PermissionManager.IsCameraGranted());
	        _sm.permissions_AllowNotificationsToggle.SetValue(_sm.PermissionManager.IsNotificationsGranted());
        }

        private void OnButtonBackClicked()
        {
            if (!_isChangeMade)
            {
	            _sm.Back();
                return;
            }

            // The callbacks follow the order of the button labels: the first leaves through Back
            // without saving, and the second runs OnSaveClick, which writes the pending change
            // before going back.
            _sm.Popup_ConfirmationPopup_Title.Display(false, false, "Exit without saving", "Save and exit", "Are you sure you want to leave, you'll lose all the changes you've done so far", _sm.Back, OnSaveClick);
        }
        
        private void OnToggleSelected(bool isOn)
        {
            _isChangeMade = true;
        }
        
        private void OpenAppSettings(bool isOn)
        {
	        RefreshSystemPermissions();
        }
        
        private void OnSaveClick()
        {
	        // Without a recording change, Save behaves like Back and writes nothing.
	        if (!_isChangeMade)
	        {
		        _sm.Back();
		        return;
	        }

	        var user = _sm.AuthManager.User;
	        // The previous value lets a failed write restore the in-memory user; for example,
	        // changing false to true and then hitting a database error puts false back.
	        var previousValue = user.IsAllowedAudioRecording;
	        user.IsAllowedAudioRecording = _sm.permissions_AllowRecordToggle.Toggle.isOn;
	        
	        // On success the state goes back. On failure OnFailure logs the error, shows it and
	        // also goes back, so the screen is left either way.
	        user.AddOrUpdateDb(_sm.Back, error =>
	        {
		        user.IsAllowedAudioRecording = previousValue;
		        OnFailure(error);
	        });
        }

        private void OnFailure(string error)
        {
	        string debugError = "Could not save changes : " + error;
	        UnityEngine.Debug.LogError(debugError);
	        _sm.Popup_ErrorMessagePopup.Display(debugError);
	        // Leaving after a failed save discards what the toggle shows; the user record already
	        // holds the restored value.
	        _sm.Back();
        }
        
        /// <summary>
        /// Recording has its own popup, while the other info buttons share PermissionsInfoPopup and
        /// differ only in the message passed.
        /// </summary>
        private void OnRecordInfoButtonClicked()
        {
	        _sm.CallRecordingInfoPopup.Open();
        }
        
        private void OnMicrophoneInfoButtonClicked()
        {
	        _sm.PermissionsInfoPopup.Open("Allow access to your microphone to enable video conferencing");
        }
        
        private void OnCameraInfoButtonClicked()
        {
	        _sm.PermissionsInfoPopup.Open("Allow access to your camera to share pictures, to enable augmented reality and to enable video conferencing");
        }
        
        private void OnNotificationsInfoButtonClicked()
        {
	        _sm.PermissionsInfoPopup.Open("Allow notifications to receive new messages, call invitations and project updates");
        }
        
        private void OnGalleryInfoButtonClicked()
        {
	        _sm.PermissionsInfoPopup.Open("Allow access to your photo library to select and upload photos and to save images and videos");
        }
        
        private void OnFilesInfoButtonClicked()
        {
	        _sm.PermissionsInfoPopup.Open("Allow access to your files to select and upload documents and to save images, videos and measurements to your device");
        }
    }
}
