/*
 * Runs the AR screen where a customer photographs a project: once camera permission is granted it
 * reads a project id from the state parameters, loads that project and then shows the shutter
 * panel. Pressing the shutter hides the panel and back button, grabs the screen at end of frame
 * and opens a preview popup offering Retry and Save. Retry shows the shutter again, while Save
 * attaches the texture to the project, writes the project to the database and returns to the
 * previous state. The _isUserTakingPhoto flag alone decides the shutter panel's visibility,
 * applied through UpdateUI.
 */
using Firebase.Auth;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aldalix;
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using Lean.Touch;

namespace App
{       
    public class ARTakePhotoState : ARState
    {    
        /// <summary>
        /// Starts as a stub built from the id parameter and is replaced by the fetched project,
        /// possibly null, when the load returns.
        /// </summary>
        private Project _project;     
        /// <summary>
        /// True while the shutter panel should be visible; UpdateUI copies it onto the panel's
        /// enabled flag.
        /// </summary>
        private bool _isUserTakingPhoto;

        /// <summary>
        /// Kept after capture so Save uploads the same texture the preview popup showed.
        /// </summary>
        Texture2D _lastPhotoTexture;

        #region STATES
        public ARTakePhotoState(AppStateMachine stateMachine, string name = "ARTakePhotoState") : base(name, stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
        }

        protected override void OnPermissionSuccess()
        {
            base.OnPermissionSuccess();

            // Validate admits only a single non-null string parameter, so this cast holds.
            _project = new Project((string)parameters[0]);

            // Listeners are attached only after permission succeeds; Exit removes them, so
            // re-entering the state does not stack duplicate handlers.
            _sm.CustomerViewsMeasurementAR_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.CustomerViewsMeasurementAR_Button_PhotoButton.onClick.AddListener(OnButtonPhotoButtonClicked);

            // Set canvases enabled
            _sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(true);
            _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = true;

            // A successful load continues in OnGetProjectSuccess, a failed one simply goes back.
            _sm.StartCoroutine(_project.GetWithTask<Project>(OnGetProjectSuccess, OnGetProjectFailure));
        }

        protected override void OnPermissionFailed()
        {
            // Cancel goes back to the previous state; the Settings button runs
            // OpenSettingsClicked.
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings",
                "AxioAR needs access to your camera to allow you to take a picture.\n\n" +
                "Please enable camera permissions in your device settings to continue.",
                _sm.Back, OpenSettingsClicked);
        }

        public override void Exit()
        {
            base.Exit();

            _sm.CustomerViewsMeasurementAR_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.CustomerViewsMeasurementAR_Button_PhotoButton.onClick.RemoveListener(OnButtonPhotoButtonClicked);

            // Set canvases disabled
            _sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = false;
            // UpdateUI is the only place that turns the shutter panel on, so it is switched off
            // here along with the other canvases.
            _sm.CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton.enabled = false;
        }

        public override bool Validate()
        {
            // Accepts exactly one non-null string, the project id that OnPermissionSuccess reads.
            if (parameters.Length != 1)
            {
                return false;
            }
            if (parameters[0] == null || parameters[0].GetType() != typeof(string))
            {
                return false;
            }
            return true;
        }
        #endregion

        void OnGetProjectSuccess(Project project)
        {
            _project = project;
            // The loading screen is hidden before the null check so it clears on both the null and
            // the success path.
            AppManager.SetLoadingScreen(false);

            if (project == null)
            {
                _sm.Back();
                return;
            }

            InitializeView();
        }

        void OnGetProjectFailure(string error)
        {
            _sm.Back();
        }

        void OnButtonBackClicked()
        {
            _sm.Back();
        }

        void InitializeView()
        {
            _isUserTakingPhoto = false;

            // IMPORTANT: ensure popups are closed
            _sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.Close();
            _sm.CustomerViewsMeasurementAR_Popup_Measurement.Close();
            _sm.Popup_ConfirmationPopup_Title.Close();
            _sm.Popup_ConfirmationPopup_TitleInput.Close();

            ShowTakePhoto();
        }

        void UpdateUI()
        {
            _sm.CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton.enabled = _isUserTakingPhoto;
        }

        void ShowTakePhoto()
        {
            _isUserTakingPhoto = true;

            UpdateUI();
        }

        void OnButtonPhotoButtonClicked()
        {
            // The panel and back button are hidden before capturing, so the screenshot taken at
            // end of frame does not contain them.
            _isUserTakingPhoto = false;
            _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = false;

            UpdateUI();

            _sm.StartCoroutine(RecordFrame(tex =>
            {
                _lastPhotoTexture = tex;

                _sm.CustomerViewsMeasurementAR_Canvas_Panel_ScreenshotPreview
                    .GetComponentInChildren<RawImage>().texture = _lastPhotoTexture;

                // Width over height sets the preview shape, e.g. 1080x1920 gives 0.5625; the float
                // cast prevents integer division from yielding 0.
                _sm.CustomerViewsMeasurementAR_Canvas_Panel_ScreenshotPreview
                    .GetComponentInChildren<AspectRatioFitter>().aspectRatio = (float)_lastPhotoTexture.width / _lastPhotoTexture.height;

                _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = true;

                _sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.Display(false, false, "Retry", "Save",
                    OnButtonRetryPhotoClicked, OnButtonSavePhotoClicked);

                UpdateUI();
            }));
        }

        void OnButtonRetryPhotoClicked()
        {
            _isUserTakingPhoto = true;
            UpdateUI();
        }

        void OnButtonSavePhotoClicked()
        {
            // The name uses the current photo count, e.g. with 2 photos the new one is
            // ProjectPhoto2; after the photo is added the project is written to the database, then
            // the loading screen is hidden and the state goes back.
            _project.AddPhoto("ProjectPhoto" + _project.Photos.Count, _lastPhotoTexture, _sm.StorageManager, projectPhoto =>
                {
                    _project.AddOrUpdateDb(() =>
                    {
                        AppManager.SetLoadingScreen(false);
                        _sm.Back();
                    });
                }
            );
            UpdateUI();
        }

        IEnumerator RecordFrame(Action<Texture2D> callback)
        {
            // Waiting until the frame has finished rendering lets the capture contain the complete
            // frame.
            yield return new WaitForEndOfFrame();

            callback(ScreenshotUtility.TakeScreenshot());
        }
    }
}
