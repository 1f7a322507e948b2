/*
 * Runs an AR measuring-tape flow that walks a project through its product's required measurements,
 * then optional extra measurements, then optional photos, and finally marks the project complete.
 * Once camera permission succeeds, the project is fetched and its measurement icons are
 * downloaded, and then InitializeView picks the measurement index to resume at. EvaluateNextAction
 * is the single dispatcher: every popup answer, finished measurement and save callback returns to
 * it, and it reads the current entry's flags plus the rejection flags to choose the next popup or
 * to start measuring. While measuring, UpdateLogic feeds touches to Measuring, which raycasts into
 * the scanned scene, places a start point and an end point, and redraws the tape until the second
 * touch ends. Entries in _project.Measurements are changed in place, appended and removed as the
 * flow moves, and the project is saved through AddOrUpdateDb after each confirmation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using Aldalix;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    /// <summary>
    /// A state owned by the AppStateMachine that reaches all of its UI, AR and storage objects
    /// through _sm.
    /// </summary>
    public class ARMeasuringTapeState : ARState
    {
        private Project _project;
        private Product _product;
        /// <summary>
        /// Number of touches that place points: the first sets the start point and the second sets
        /// the end point. A touch ending at or beyond this count finishes the measurement.
        /// </summary>
        private const int MeasuringStepsCount = 2;
        /// <summary>
        /// Multiplies world-space distances into the values that are saved and shown with the "
        /// in." suffix, e.g. a span of 1.0 units becomes 39.37.
        /// </summary>
        private const float MeasurementFactor = 39.37f;
        /// <summary>
        /// Seconds the scanned mesh stays visible after a raycast misses.
        /// </summary>
        private const float MeshShowDuration = 4f;
        private bool _hasFinishedTakingMeasurements;
        /// <summary>
        /// Set when the user answers No, and they move EvaluateNextAction past the photo question
        /// and the extra-measurement question respectively.
        /// </summary>
        private bool _userRejectedTakingPhoto;
        private bool _userRejectedTakingExtraMeasurement;
        /// <summary>
        /// True from a Yes to the photo question until the photo button is pressed. It enables the
        /// photo button panel and blocks measuring.
        /// </summary>
        private bool _isUserTakingPhoto;
        /// <summary>
        /// True while the screenshot coroutine waits for the end of the frame, and UpdateUI keeps
        /// the back button canvas disabled meanwhile.
        /// </summary>
        private bool _isRecordingScreenshot;
        private bool _isMeasuring;
        /// <summary>
        /// Set by each Show...Panel method and cleared by its answer handlers. It blocks touches in
        /// CanMeasure and disables the back button.
        /// </summary>
        private bool _hasPopupVisible;
        /// <summary>
        /// False while the measuring-type dropdown is open. The first raycast hit, or a single
        /// allowed option, closes the dropdown and builds the points and tools for the chosen type.
        /// </summary>
        private bool _measuringTypeChosen;
        private bool _tutorialChecked;
        private bool _readyForUpdate;
        /// <summary>
        /// Makes the back button complete the project instead of leaving the state.
        /// </summary>
        private bool _requiredMeasurementAreDone;
        /// <summary>
        /// Marks a named extra measurement in progress, which the back button removes before
        /// leaving.
        /// </summary>
        private bool _extraMeasuringNow;
        /// <summary>
        /// 0 means no point placed, 1 means the start point follows the touch, and 2 means the end
        /// point follows the touch. It rises on each TouchPhase.Began that hits something.
        /// </summary>
        private int _measuringStep = 1;
        /// <summary>
        /// Index into _project.Measurements. While it is below RequiredMeasurements.Count, it also
        /// indexes the product's required measurement at the same position.
        /// </summary>
        private int _currentMeasurementIdx;
        private GameObject _startPoint;
        private GameObject _endPoint;
        /// <summary>
        /// World-space points from the last raycast hits, which every distance calculation reads.
        /// </summary>
        private Vector3 _startPos;
        private Vector3 _endPos;
        private Texture2D _lastPhotoTexture;
        private MeasuringTypes _measuringType;
        /// <summary>
        /// The main tool draws start to end, and the additional tool draws the projected leg for
        /// Horizontal and Vertical. Their colors swap with the type in CreateMeasuringTools.
        /// </summary>
        private MeasuringTool _mainMeasuringTool;
        private MeasuringTool _additionalMeasuringTool;
        /// <summary>
        /// Kept in the same order as the dropdown options, so a dropdown index maps straight back
        /// to a type.
        /// </summary>
        private List<MeasuringTypes> _allowedMeasurementOptions;
        /// <summary>
        /// Added to the touch position before the raycast, so the point lands 150 pixels above the
        /// fingertip on screen, because Unity screen y grows upward.
        /// </summary>
        private readonly Vector2 _measuringScreenPointOffset = new Vector2(0, 150);

        public ARMeasuringTapeState(AppStateMachine stateMachine, string name = "ARMeasuringTapeState") : base(name, stateMachine)
        {
            _sm = stateMachine;
        }

        protected override void OnPermissionSuccess()
        {
            base.OnPermissionSuccess();

            // This project, built from the validated string parameter, is used only to fetch the
            // stored project, which OnGetProjectSuccess swaps in.
            _project = new Project((string)parameters[0]);
            // Hides both colored tapes and both points, and switches the AR measure root on.
            HideMeasuringTools();

            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.gameObject.SetActive(true);

            // Exit removes these three listeners, so re-entering the state does not stack
            // duplicate handlers.
            _sm.CustomerViewsMeasurementAR_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.CustomerViewsMeasurementAR_Button_PhotoButton.onClick.AddListener(OnButtonPhotoButtonClicked);
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.onValueChanged.AddListener(OnDropdownValueChanged);

            _sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(true);

            _sm.AR_Popup_MeasurementDescription.Close();

            // The back button stays disabled until UpdateUI runs during InitializeView.
            _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = false;
            // Keeps UpdateCanvasesVisibility idle until InitializeView has run.
            _readyForUpdate = false;
            _extraMeasuringNow = false;
            _requiredMeasurementAreDone = false;
            // The fetch runs as a coroutine, and its result arrives only through the two
            // callbacks.
            _sm.StartCoroutine(_project.GetWithTask(OnGetProjectSuccess, OnGetProjectFailure));
        }

        protected override void OnPermissionFailed()
        {
            // Cancel leaves through _sm.Back, and the other button calls OpenSettingsClicked.
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Settings", "AxioAR needs access to your camera to take measurements using augmented reality.\n\nPlease enable camera permissions in your device settings to continue.", _sm.Back, OpenSettingsClicked);
        }

        public override void Exit()
        {
            base.Exit();

            // Resets the dropdown to its first option so the next visit starts from a known index.
            // This can raise OnDropdownValueChanged, which is still subscribed at this point.
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.value = 0;
            _sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = false;

            _sm.CustomerViewsMeasurementAR_Button_Back.onClick.RemoveListener(OnButtonBackClicked);            
            _sm.CustomerViewsMeasurementAR_Button_PhotoButton.onClick.RemoveListener(OnButtonPhotoButtonClicked);
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);

            // Deactivates the measure root and the panels, and closes every popup this state can
            // open.
            HideAll();
        }

        public override void UpdateLogic()
        {
            base.UpdateLogic();

            // Runs each frame. Measuring returns at once unless CanMeasure allows touches.
            UpdateCanvasesVisibility();
            Measuring();
        }

        public override bool Validate()
        {
            // Accepts exactly one argument, a non-null string, which OnPermissionSuccess casts and
            // passes to the Project constructor. Anything else rejects the transition.
            if (parameters.Length != 1)
                return false;
            if (parameters[0] == null || parameters[0].GetType() != typeof(string))
                return false;
            return true;
        }

        private void OnGetProjectSuccess(Project project)
        {
            // Replaces the placeholder project. _product supplies the required measurements, their
            // names, their allowed options and their description content.
            _project = project;
            _product = project.Product;

            // With zero required measurements InitializeView would have no entry to index, so the
            // state shows an error and goes back instead.
            if (_product.RequiredMeasurements.Count > 0)
            {
                // InitializeView runs only after the icons arrive, from OnIconsDownloaded.
                DownloadAllMeasurementIcons();
            }
            else
            {
                _sm.Popup_ErrorMessagePopup.Display("The product you've selected requires at least 1 required measurement. Please contact your company's representative.",3);
                _sm.Back();
            }
        }

        private void OnGetProjectFailure(string error)
        {
            // Any fetch error simply leaves the state, and the error text is not shown.
            _sm.Back();
        }

        private void OnButtonBackClicked()
        {
            // An extra measurement that was named but not finished is removed, and the index steps
            // back to the previous entry before leaving.
            if (_extraMeasuringNow)
            {
                _project.Measurements.RemoveAt(_currentMeasurementIdx);
                PreviousCurrentMeasurementIdx();
            }

            // Once the required set is done, or an extra measurement has been named, leaving still
            // saves the project as complete.
            if (_requiredMeasurementAreDone)
            {
                CompleteProject();
            }
            else
            {
                _sm.Back();
            }
            
        }

        private void OnDropdownValueChanged(int value)
        {
            // value indexes _allowedMeasurementOptions, which PopulateDropDown used to build the
            // options in the same order.
            _measuringType = _allowedMeasurementOptions[value];
        }

        private void OnTutorialGotClicked()
        {
            // Marks the description popup as seen for this index, so EvaluateNextAction moves on
            // to measuring. Any change of index resets this flag.
            _tutorialChecked = true;
            EvaluateNextAction();
        }

        private void InitializeView()
        {
            // Sets the resume point. If GetRequiredMeasurementsCount returns 2 and the product has
            // 4 required measurements, the index becomes 2 and a fresh entry named after
            // RequiredMeasurements[2] is appended, which gives EvaluateNextAction an unmeasured
            // item. Otherwise the flow starts at index 0, and the entries' flags decide what
            // follows.
            if (_project.GetRequiredMeasurementsCount() < _product.RequiredMeasurements.Count)
            {
                _currentMeasurementIdx = _project.GetRequiredMeasurementsCount();
                _project.Measurements.Add(new ProjectMeasurement(_product.RequiredMeasurements[_currentMeasurementIdx].Name, 0.0f, true));
            }
            else
            {
                _currentMeasurementIdx = 0;
            }
            // Resets every flow flag, so a re-initialized view starts with no popup, no photo mode
            // and the description unseen.
            _measuringStep = 0;
            _isUserTakingPhoto = false;
            _isRecordingScreenshot = false;
            _isMeasuring = false;
            _hasPopupVisible = false;
            _userRejectedTakingPhoto = false;
            _hasFinishedTakingMeasurements = false;
            _userRejectedTakingExtraMeasurement = false;
            _measuringTypeChosen = false;
            _tutorialChecked = false;
            _readyForUpdate = true;

            _sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.Close();
            _sm.CustomerViewsMeasurementAR_Popup_Measurement.Close();
            _sm.Popup_ConfirmationPopup_Title.Close();
            _sm.Popup_ConfirmationPopup_TitleInput.Close();

            EvaluateNextAction();
        }

        private void EvaluateNextAction()
        {
            // The first branch handles the current entry while it has a name and is unconfirmed. A
            // null-named entry is the placeholder appended after the last required measurement,
            // and it falls through to the extra-measurement question.
            if (!_hasFinishedTakingMeasurements && _project.Measurements[_currentMeasurementIdx].Name != null && !_project.Measurements[_currentMeasurementIdx].IsMeasurementConfirmed)
            {
                // If the entry is unmeasured, the code shows the description once for a required
                // index, and otherwise opens the type dropdown and accepts touches. If it is
                // measured but unconfirmed, the user is asked to confirm or retry the value.
                if (!_project.Measurements[_currentMeasurementIdx].IsMeasured)
                {
                    if (CheckConditionsToShowDescription())
                    {
                        UpdateUI();
                        _sm.AR_Popup_MeasurementDescription.Open(_product.RequiredMeasurements[_currentMeasurementIdx], OnTutorialGotClicked);
                        return;
                    }
                    ShowMeasuringTypeDropdown();
                    StartMeasuring();
                }
                else
                {
                    ShowLastMeasurementConfirmationPanel();                
                }
            }
            else if (!_userRejectedTakingExtraMeasurement)
            {
                // Reached with a placeholder entry or a confirmed one. The first time, it asks
                // whether to add an extra measurement. After a Yes it asks for the name, and
                // naming the entry sends it back through the first branch.
                if (!_project.Measurements[_currentMeasurementIdx].IsTakeExtraMeasurementConfirmed)
                {
                    ShowTakeExtraMeasurementConfirmationPanel();
                }
                else
                {
                    ShowNameYourExtraMeasurementPanel();
                }
            }
            else if (!_userRejectedTakingPhoto)
            {
                // Reached once extra measurements are declined. After each saved photo,
                // EvaluateNextAction lands here again, so the photo question repeats until the
                // user answers No.
                ShowTakePhotoConfirmationPanel();
                _requiredMeasurementAreDone = true;
                _extraMeasuringNow = false;
            }
            else
            {
                // Reached once the photo question is declined: the project is marked complete and
                // saved.
                CompleteProject();
            }
        }

        private void CompleteProject()
        {
            // The status change is saved with the project. On success, customers and other user
            // types go to their own overview state with the project id, and a failed save goes
            // back.
            _project.Status = ProjectStatus.Complete;
            _project.AddOrUpdateDb(delegate
                                   {
                                       AppManager.SetLoadingScreen(false);
                                       if (_sm.AuthManager.User.UserType == User.UserTypes.Customer)
                                       {
                                           _sm.ChangeState(_sm.customerProjectOverviewNewState, true, _project.Id);
                                       }
                                       else
                                       {
                                           _sm.ChangeState(_sm.salespersonProjectOverviewNewState, true, _project.Id);
                                       }
                                   },
                                   delegate(string error)
                                   {
                                       _sm.Back();
                                   });
        }

        private void UpdateUI()
        {
            // The back button canvas is disabled whenever a popup is open or a screenshot is being
            // captured.
            if (_isRecordingScreenshot || _hasPopupVisible)
            {
                _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = false;
            }
            else
            {
                _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = true;
            }

            // The photo button panel is enabled only between a Yes to the photo question (or a
            // retry) and a press of the photo button.
            _sm.CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton.enabled = _isUserTakingPhoto;
        }

        private void StartMeasuring()
        {
            // Starting at step 0 hides both points and both lines until the first touch lands.
            _isMeasuring = true;
            _measuringStep = 0;
            UpdateMeasuringTapeVisibility();
            UpdateUI();
        }

        private void EndMeasuring()
        {
            _isMeasuring = false;
            // The previous value is copied into LastValue before it is overwritten, so Retry can
            // restore it.
            _project.Measurements[_currentMeasurementIdx].LastValue = _project.Measurements[_currentMeasurementIdx].Value;
            _project.Measurements[_currentMeasurementIdx].IsMeasured = true;
            // Example: start (0,0,0) and end (0.6,0.8,0) give FreeStyle 1.0 × 39.37 = 39.37,
            // Horizontal 0.6 × 39.37 = 23.622 and Vertical 0.8 × 39.37 = 31.496.
            var value = _measuringType switch
            {
                MeasuringTypes.FreeStyle => GetDistance(_startPos, _endPos, MeasurementFactor),
                MeasuringTypes.Horizontal => GetHorizontalDistance(_startPos, _endPos, MeasurementFactor),
                MeasuringTypes.Vertical => GetVerticalDistance(_startPos, _endPos, MeasurementFactor)
            };

            // Stored to two decimals, so the example above saves 39.37, 23.62 and 31.5.
            _project.Measurements[_currentMeasurementIdx].Value = (float)System.Math.Round(value, 2);

            // The entry is now measured and unconfirmed, so this call opens the confirm-or-retry
            // panel.
            EvaluateNextAction();
        }

        private void Measuring()
        {
            // Touches are ignored unless measuring is active and no popup, photo mode or capture
            // is in progress. Touches over UI elements are ignored too.
            if (!CanMeasure())
                return;
            if (Input.touchCount == 0)
                return;
            if (IsPointerOverUI())
                return;

            // Only the first touch is read, and extra fingers are ignored.
            Touch touch = Input.GetTouch(0);

            // Lifting the finger finishes the measurement only once both points are placed.
            // Lifting after the first point keeps the start point and waits for the next touch.
            if (touch.phase == TouchPhase.Ended && _measuringStep >= MeasuringStepsCount)
            {
                EndMeasuring();
            }

            if (touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Moved)
            {
                // Check raycast
                // --------------
                Ray ray = Camera.main.ScreenPointToRay(touch.position + _measuringScreenPointOffset);
                // Raycasts against physics colliders up to 1000 units away. A miss shows the scan
                // mesh and message and moves no point.
                if (Physics.Raycast(ray, out RaycastHit result, 1000.0f))
                {
                    // Update measuring process
                    // ----------------------
                    if (!_measuringTypeChosen)
                    {
                        HideMeasuringTypeDropdown();
                    }

                    // Once the mesh is showing, the scan-required message is dismissed.
                    if (_sm.ARManager.IsMeshVisible)
                    {
                        _sm.Popup_ScanRequiredMessage.ForceHide();
                    }

                    // Each new touch advances the step. The first touch goes from 0 to 1 and shows
                    // the start point, and the second goes from 1 to 2 and shows the end point and
                    // the lines.
                    if (touch.phase == TouchPhase.Began)
                    {
                        _measuringStep++;

                        UpdateMeasuringTapeVisibility();
                    }

                    // The point for the current step follows the finger through Began and Moved,
                    // so the user can drag it before lifting.
                    if (_measuringStep == 1)
                    {
                        _startPos = result.point;
                    }
                    else if (_measuringStep == 2)
                    {
                        _endPos = result.point;
                    }

                    // Update measuring tape shape
                    UpdateMeasuringTapeShape(_startPos, _endPos);
                }
                // Nothing hit: ask for more scanning
                else
                {
                    ShowAdditionalScanRequired();
                }
            }
        }

        private void ShowMeasuringTypeDropdown()
        {
            // Reopens the type choice for every new measurement. Points and lines stay hidden
            // until HideMeasuringTypeDropdown rebuilds them.
            _measuringTypeChosen = false;
            _sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = true;
            HideMeasuringTools();
            UpdateUI();

            // If the required measurement has no preset options
            if (_currentMeasurementIdx >= _product.RequiredMeasurements.Count || _product.RequiredMeasurements[_currentMeasurementIdx].AllowedOptions.Count < 1)
            {
                // Enable all measuring type options in the dropdown 
                _allowedMeasurementOptions = Enum.GetValues(typeof(MeasuringTypes)).Cast<MeasuringTypes>().ToList();
                // Extra measurements (index past the required list) and required ones without
                // preset options get every MeasuringTypes value, sorted by underlying value.
                PopulateDropDown();
                //Set the first option as default
                _sm.CustomerViewsMeasurementAR_MeasuringDropdown.value = 0;
                // Assigning value 0 raises onValueChanged only when the index actually changes, so
                // the type is also set directly here.
                _measuringType = MeasuringTypes.FreeStyle;
            }
            else
            {
                // Enable only the measuring type options present in the required measurement set by the company
                _allowedMeasurementOptions = _product.RequiredMeasurements[_currentMeasurementIdx].AllowedOptions;               
                // Options appear in the order the product lists them, and SetDropdownDefaultValue
                // finds the default by label.
                PopulateDropDown();
                // Set the required measurement's default option as default
                SetDropdownDefaultValue(_product.RequiredMeasurements[_currentMeasurementIdx].DefaultOption);
                
                // With a single allowed option there is nothing to choose, so the dropdown closes
                // at once and the points and tools are built for that option before the first
                // touch.
                if (_product.RequiredMeasurements[_currentMeasurementIdx].AllowedOptions.Count < 2)
                {
                    HideMeasuringTools();
                    HideMeasuringTypeDropdown();
                }
            }
        }

        private void PopulateDropDown()
        {
            // Filter the dropdown option to only include the ones in the list of allowed options
            // The list of allowed options could be limited by company settings on measuring options for each required measurement.
            var options = _allowedMeasurementOptions.Select(t => Regex.Replace(t.ToString(), "(?<!^)(?=[A-Z])", " ").ToUpperInvariant()).ToList();
            // Clearing first stops options from piling up across measurements.
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.ClearOptions();
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.AddOptions(options);
        }

        private void SetDropdownDefaultValue(MeasuringTypes type)
        {
            var enumAsString = type.ToString();
            var options = _sm.CustomerViewsMeasurementAR_MeasuringDropdown.options;

            // Matches by label rather than by index, so it works with any subset or order of
            // allowed options.
            for (int i = 0; i < options.Count; i++)
            {
                if (LabelsMatch(options[i].text, enumAsString))
                {
                    // Assigning value can also raise onValueChanged, which sets the same type.
                    _sm.CustomerViewsMeasurementAR_MeasuringDropdown.value = i;
                    _measuringType = type;
                    return;
                }
            }

            // Fallback if not found
            Debug.Log("Can't setup default measurement type " + type + ". Setup first allowed version");
            // When no label matches, the type falls back to the first allowed option.
            _measuringType = _allowedMeasurementOptions[0];
        }

        /// <summary>
        /// Example: "FREE STYLE" against "FreeStyle" loses its spaces, both become FREESTYLE when
        /// case is ignored, and they match.
        /// </summary>
        bool LabelsMatch(string dropdownText, string enumName)
        {
            // Normalize: remove spaces + trim, then compare ignoring case
            string normDropdown = dropdownText.Replace(" ", "").Trim();
            string normEnum = enumName.Replace(" ", "").Trim();

            return string.Equals(normDropdown, normEnum, StringComparison.OrdinalIgnoreCase);
        }

        private void HideMeasuringTypeDropdown()
        {
            // Closing the dropdown fixes the type. The point prefab and line colors built next
            // depend on _measuringType, so it must be set before these calls.
            _sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = false;
            _measuringTypeChosen = true;
            CreateMeasuringPoints();
            CreateMeasuringTools();
            UpdateUI();
        }

        private void HideAll()
        {
            _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.SetActive(false);

            _sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = false;

            _sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.Close();
            _sm.CustomerViewsMeasurementAR_Popup_Measurement.Close();
            _sm.Popup_ConfirmationPopup_Title.Close();
            _sm.Popup_ConfirmationPopup_TitleInput.Close();
            _sm.AR_Popup_MeasurementDescription.Close();

            HideMeasuringTools();
        }

        private void ShowAdditionalScanRequired()
        {
            // Shows the scanned mesh for MeshShowDuration seconds, along with the scan-required
            // message.
            _sm.ARManager.ShowMesh(true, MeshShowDuration);
            _sm.Popup_ScanRequiredMessage.Display(3);
        }

        private void NextCurrentMeasurementIdx()
        {
            // Moving to another entry resets _tutorialChecked, so the next required measurement's
            // description is shown.
            _currentMeasurementIdx++;
            _tutorialChecked = false;
            UpdateUI();
        }

        private void PreviousCurrentMeasurementIdx()
        {
            // Used after an unfinished extra entry or a placeholder entry is removed, so the index
            // points at the last remaining entry.
            _currentMeasurementIdx--;
            _tutorialChecked = false;
            UpdateUI();
        }




        // Can measure check
        // ----------------------
        private bool CanMeasure()
        {
            // Any one of the four flags in its blocking state disables touch measuring.
            bool retValue = true;

            if (!_isMeasuring)
                retValue = false;
            if (_hasPopupVisible)
                retValue = false;
            if (_isUserTakingPhoto)
                retValue = false;
            if (_isRecordingScreenshot)
                retValue = false;

            return retValue;
        }

        // Visuals
        private void UpdateMeasuringTapeShape(Vector3 startPosition, Vector3 endPosition)
        {
            // The points and the main line always span start to end, and the distance panels
            // depend on the type.
            _startPoint.transform.position = startPosition;
            _endPoint.transform.position = endPosition;

            _mainMeasuringTool.LineRenderer.SetPosition(0, startPosition);
            _mainMeasuringTool.LineRenderer.SetPosition(1, _endPoint.transform.position);

            // Half of the start point's world-space X scale, passed to SetPoints.
            float lineHalfSize = _startPoint.transform.lossyScale.x * 0.5f;
            if (_measuringType == MeasuringTypes.FreeStyle)
            {
                // FreeStyle shows the full straight-line distance between the two points.
                var dist = GetDistance(_startPos, _endPos, MeasurementFactor);
                _mainMeasuringTool.DistancePanel.SetMeasurement(startPosition, endPosition, dist);
                _mainMeasuringTool.DistancePanel.SetPoints(startPosition, endPosition, lineHalfSize);
            }
            else
            {
                // Calculate
                var projectionPoint = _measuringType == MeasuringTypes.Horizontal ? GetHorizontalProjectionPoint(startPosition, endPosition) : GetVerticalProjectionPoint(startPosition, endPosition);
                // Horizontal measures from the start to the end point moved down to the start's
                // height, and Vertical measures the height difference. The additional line draws
                // that projected leg with its distance.
                var dist = _measuringType == MeasuringTypes.Horizontal ? GetHorizontalDistance(startPosition, endPosition, MeasurementFactor) : GetVerticalDistance(startPosition, endPosition, MeasurementFactor);
                
                // Update projectedLine
                _additionalMeasuringTool.LineRenderer.SetPosition(0, startPosition);
                _additionalMeasuringTool.LineRenderer.SetPosition(1, projectionPoint);

                // Update Distance
                _additionalMeasuringTool.DistancePanel.SetMeasurement(startPosition, projectionPoint, dist);
                _additionalMeasuringTool.DistancePanel.SetPoints(startPosition, endPosition, lineHalfSize);
            }
        }

        private void UpdateMeasuringTapeVisibility()
        {
            // Visibility follows _measuringStep: the start point appears from step 1, and the end
            // point and lines from step 2. The null checks cover calls made before
            // CreateMeasuringPoints or CreateMeasuringTools has run.
            _startPoint?.SetActive(_measuringStep >= 1);
            _endPoint?.SetActive(_measuringStep >= 2);

            if (_mainMeasuringTool == null)
                return;

            _mainMeasuringTool.LineRenderer.enabled = _measuringStep >= MeasuringStepsCount;
            _mainMeasuringTool.DistanceGrp.gameObject.SetActive(_measuringStep >= MeasuringStepsCount);
            // FreeStyle uses only the main tool, so the additional tool keeps the state
            // HideMeasuringTools left it in.
            if (_measuringType == MeasuringTypes.FreeStyle)
                return;

            _additionalMeasuringTool.DistanceGrp.gameObject.SetActive(_measuringStep >= MeasuringStepsCount);
            _additionalMeasuringTool.LineRenderer.enabled = _measuringStep >= MeasuringStepsCount;
        }

        private void HideMeasuringTape()
        {
            _startPoint?.SetActive(false);
            _endPoint?.SetActive(false);

            // Both tools are assigned together in CreateMeasuringTools, so checking the main one
            // covers the additional one.
            if (_mainMeasuringTool == null)
                return;

            _mainMeasuringTool.LineRenderer.enabled = false;
            _mainMeasuringTool.DistanceGrp.gameObject.SetActive(false);

            _additionalMeasuringTool.DistanceGrp.gameObject.SetActive(false);
            _additionalMeasuringTool.LineRenderer.enabled = false;
        }

        private void ShowLastMeasurementConfirmationPanel()
        {
            // Shows the entry's name and its value with two decimals, e.g. "23.62 in.". Retry and
            // Confirm go to the handlers below.
            _hasPopupVisible = true;
            _sm.CustomerViewsMeasurementAR_Popup_Measurement.Display(false, false,
                                                           "Retry",
                                                           "Confirm",
                                                           _project.Measurements[_currentMeasurementIdx].Name,
                                                           _project.Measurements[_currentMeasurementIdx].Value.ToString("F2") + " in.",
                                                           OnShowLastMeasurementConfirmationPanel_Retry,
                                                           OnShowLastMeasurementConfirmationPanel_Confirm);
            UpdateUI();
        }

        private void OnShowLastMeasurementConfirmationPanel_Retry()
        {
            _hasPopupVisible = false;
            // Restores the value from before this attempt and clears IsMeasured, so
            // EvaluateNextAction returns straight to measuring. _tutorialChecked is left as it is,
            // so the description is not shown again.
            _project.Measurements[_currentMeasurementIdx].Value = _project.Measurements[_currentMeasurementIdx].LastValue;
            _project.Measurements[_currentMeasurementIdx].IsMeasured = false;
            UpdateUI();
            EvaluateNextAction();
        }

        private void OnShowLastMeasurementConfirmationPanel_Confirm()
        {
            _hasPopupVisible = false;
            // The confirmation flag is set before saving, and the index advances only in the
            // success callback.
            _project.Measurements[_currentMeasurementIdx].IsMeasurementConfirmed = true;
            _project.AddOrUpdateDb(OnShowLastMeasurementConfirmationPanel_ProjectUpdateSuccess, OnShowLastMeasurementConfirmationPanel_ProjectUpdateFailure);
            UpdateUI();
        }

        private void OnShowLastMeasurementConfirmationPanel_ProjectUpdateSuccess()
        {
            AppManager.SetLoadingScreen(false);
            HideMeasuringTape();

            // While another required measurement remains, its entry is appended unless the project
            // already holds all required entries. After the last required or an extra measurement,
            // a null-named placeholder is appended when no entry follows, and it leads
            // EvaluateNextAction to the extra-measurement question.
            if (_currentMeasurementIdx + 1 < _product.RequiredMeasurements.Count)
            {
                if (_project.GetRequiredMeasurementsCount() < _product.RequiredMeasurements.Count)
                    _project.Measurements.Add(new ProjectMeasurement(_product.RequiredMeasurements[_currentMeasurementIdx + 1].Name, 0.0f, true));
            }
            else if (_currentMeasurementIdx + 1 >= _project.Measurements.Count)
            {
                _project.Measurements.Add(new ProjectMeasurement(null, 0.0f, false));
            }

            // Moves onto the entry that follows and re-evaluates.
            if (!_hasFinishedTakingMeasurements)
                NextCurrentMeasurementIdx();
            EvaluateNextAction();
        }

        private void OnShowLastMeasurementConfirmationPanel_ProjectUpdateFailure(string error)
        {
            // On a failed save the index stays where it is, and the flow re-evaluates with the
            // entry already marked confirmed.
            EvaluateNextAction();
        }

        private void ShowTakePhotoConfirmationPanel()
        {
            _hasPopupVisible = true;
            _sm.Popup_ConfirmationPopup_Title.Display(false, false,
                                                      "No",
                                                      "Yes",
                                                      "Do you want to take a photo?",
                                                      ShowTakePhotoConfirmationPanelNo,
                                                      ShowTakePhotoConfirmationPanelYes);
            UpdateUI();
        }

        /// <summary>
        /// No ends the photo loop, and the next evaluation completes the project.
        /// </summary>
        private void ShowTakePhotoConfirmationPanelNo()
        {
            _hasPopupVisible = false;
            _userRejectedTakingPhoto = true;
            UpdateUI();
            EvaluateNextAction();
        }

        private void ShowTakePhotoConfirmationPanelYes()
        {
            _hasPopupVisible = false;
            // Yes enables the photo button, and measuring stays blocked while _isUserTakingPhoto
            // is set.
            _isUserTakingPhoto = true;
            UpdateUI();
        }

        private void OnButtonPhotoButtonClicked()
        {
            // The flags are switched and UpdateUI runs before the coroutine waits for the end of
            // the frame, so the back button and photo button canvases are already disabled when
            // the capture runs.
            _isRecordingScreenshot = true;
            _isUserTakingPhoto = false;
            UpdateUI();
            _sm.StartCoroutine(RecordFrame(tex =>
            {
                _lastPhotoTexture = tex;
                // The preview's RawImage shows the capture, and the aspect fitter gets width
                // divided by height, e.g. 1080 × 2340 gives about 0.46.
                _sm.CustomerViewsMeasurementAR_Canvas_Panel_ScreenshotPreview.GetComponentInChildren<RawImage>().texture = _lastPhotoTexture;
                _sm.CustomerViewsMeasurementAR_Canvas_Panel_ScreenshotPreview.GetComponentInChildren<AspectRatioFitter>().aspectRatio = (float)_lastPhotoTexture.width / _lastPhotoTexture.height;
                _isRecordingScreenshot = false;
                _hasPopupVisible = true;
                _sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.Display(false, false,
                                                                              "Retry",
                                                                              "Save",
                                                                              OnButtonRetryPhotoClicked,
                                                                              OnButtonSavePhotoClicked);
                UpdateUI();
            }));
        }

        private void OnButtonRetryPhotoClicked()
        {
            _hasPopupVisible = false;
            // Retry only reopens the photo button, and the next capture replaces
            // _lastPhotoTexture.
            _isUserTakingPhoto = true;
            UpdateUI();
        }

        private void OnButtonSavePhotoClicked()
        {
            _hasPopupVisible = false;
            // Photo names follow the current count, e.g. two existing photos give "ProjectPhoto2".
            // The project is saved only after the upload succeeds.
            _project.AddPhoto("ProjectPhoto" + _project.Photos.Count, _lastPhotoTexture, _sm.StorageManager, ProjectPhotoAddedSuccess, ProjectPhotoAddedFailure);
            UpdateUI();
        }

        private void ProjectPhotoAddedSuccess(ProjectPhoto projectPhoto)
        {
            // A successful upload still needs a project save. Every outcome returns to
            // EvaluateNextAction, which asks about another photo.
            _project.AddOrUpdateDb(OnProjectUpdatedSuccess, OnProjectUpdatedFailure);
        }

        private void ProjectPhotoAddedFailure(string error)
        {
            EvaluateNextAction();
        }

        private void OnProjectUpdatedSuccess()
        {
            AppManager.SetLoadingScreen(false);
            EvaluateNextAction();
        }

        private void OnProjectUpdatedFailure(string error)
        {
            EvaluateNextAction();
        }

        private void ShowTakeExtraMeasurementConfirmationPanel()
        {
            _hasPopupVisible = true;
            _sm.Popup_ConfirmationPopup_Title.Display(false, false,
                                                      "No",
                                                      "Yes",
                                                      "Do you want to add an extra measurement?",
                                                      ShowTakeExtraMeasurementConfirmationPanelNo,
                                                      ShowTakeExtraMeasurementConfirmationPanelYes);
            UpdateUI();
        }

        private void ShowTakeExtraMeasurementConfirmationPanelNo()
        {
            _hasPopupVisible = false;
            // No removes the null-named placeholder at the current index and steps back to the
            // last confirmed entry, which leaves EvaluateNextAction only the photo question.
            _userRejectedTakingExtraMeasurement = true;
            _project.Measurements.RemoveAt(_currentMeasurementIdx);
            PreviousCurrentMeasurementIdx();
            EvaluateNextAction();
        } 

        private void ShowTakeExtraMeasurementConfirmationPanelYes()
        {
            _hasPopupVisible = false;
            UpdateUI();
           
            // With this flag set, the next evaluation asks for the extra measurement's name.
            _project.Measurements[_currentMeasurementIdx].IsTakeExtraMeasurementConfirmed = true;
            EvaluateNextAction();
        }

        private void ShowNameYourExtraMeasurementPanel()
        {
            _hasPopupVisible = true;

            // Back returns to the extra-measurement question, and OK passes the typed text to
            // ShowNameYourMeasurementPanelConfirm.
            _sm.Popup_ConfirmationPopup_TitleInput.Display(true, false,
                "Back",
                "OK",
                "Name your measurement",
                "",
                ShowNameYourMeasurementPanelCancel,
                null,
                ShowNameYourMeasurementPanelConfirm);
            UpdateUI();
        }

        private void ShowNameYourMeasurementPanelConfirm(string value)
        {
            _hasPopupVisible = false;
            // An empty name, or a name already used by any entry (exact, case-sensitive match),
            // reopens the panel after an error. The placeholder's own name is null, so it never
            // clashes with typed text.
            if (string.IsNullOrEmpty(value))
            {
                _sm.Popup_ErrorMessagePopup.Display("You must enter a name for your measurement", 3);
                ShowNameYourExtraMeasurementPanel();
            }
            else if (_project.Measurements.Where(p => p.Name == value).ToList().Count > 0)
            {
                _sm.Popup_ErrorMessagePopup.Display("That measurement's name is already taken", 3);
                ShowNameYourExtraMeasurementPanel();
            }
            else
            {
                // The named entry re-enters the first branch of EvaluateNextAction as an
                // unmeasured extra measurement, which skips the description because its index is
                // past the required list.
                _project.Measurements[_currentMeasurementIdx].Name = value;
                // From here on, the back button removes this unfinished extra measurement and
                // completes the project.
                _requiredMeasurementAreDone = true;
                _extraMeasuringNow = true;
                EvaluateNextAction();
            }
        }

        private void ShowNameYourMeasurementPanelCancel()
        {
            _hasPopupVisible = false;
            ShowTakeExtraMeasurementConfirmationPanel();
        }

        private void UpdateCanvasesVisibility()
        {
            // Does nothing until InitializeView has set _readyForUpdate.
            if (!_readyForUpdate)
                return;
            if (CanMeasure() && _sm.ARManager.HasAnyMeshes)
            {
                
            }
        }

        private float GetDistance(Vector3 start, Vector3 end, float factor)
        {
            return Vector3.Distance(start, end) * factor;
        }

        private Vector3 GetVerticalProjectionPoint(Vector3 point1, Vector3 point2)
        {
            // Keeps the start's x and z with the end's y, giving the point straight above or below
            // the start at the end's height. The vertical distance is therefore |end.y − start.y|.
            return new Vector3(point1.x, point2.y, point1.z);
        }

        private Vector3 GetHorizontalProjectionPoint(Vector3 point1, Vector3 point2)
        {
            // Keeps the end's x and z with the start's y, so the horizontal distance lies in the
            // x–z plane. For example, start (0,0,0) and end (0.6,0.8,0) project to (0.6,0,0).
            return new Vector3(point2.x, point1.y, point2.z);
        }

        private float GetVerticalDistance(Vector3 point1, Vector3 point2, float factor = 1.0f)
        {
            Vector3 projectionOfPointOnY = GetVerticalProjectionPoint(point1, point2);
            return Vector3.Distance(point1, projectionOfPointOnY) * factor;
        }

        private float GetHorizontalDistance(Vector3 point1, Vector3 point2, float factor = 1.0f)
        {
            Vector3 projectionOfPointOnX = GetHorizontalProjectionPoint(point1, point2);
            return Vector3.Distance(point1, projectionOfPointOnX) * factor;
        }

        private void CreateMeasuringPoints()
        {
            // Old points are destroyed before new ones are made, so a type change leaves no stale
            // markers.
            if (_startPoint)
                UnityEngine.Object.Destroy(_startPoint);

            if (_endPoint)
                UnityEngine.Object.Destroy(_endPoint);

            // FreeStyle uses yellow points, and Horizontal and Vertical use blue points.
            GameObject prefabPoint = _measuringType == MeasuringTypes.FreeStyle ?
                                      _sm.CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Yellow :
                                      _sm.CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Blue;

            // Both points are parented under the measure root and start hidden until
            // _measuringStep shows them.
            _startPoint = UnityEngine.Object.Instantiate(prefabPoint, Vector3.zero, Quaternion.identity, _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.transform);
            _endPoint = UnityEngine.Object.Instantiate(prefabPoint, Vector3.zero, Quaternion.identity, _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.transform);

            _startPoint.SetActive(false);
            _endPoint.SetActive(false);
        }

        private void CreateMeasuringTools()
        {
            // FreeStyle draws its main line in yellow, and the other types draw the main line in
            // blue and the projected leg in yellow. FreeStyle still assigns the additional tool,
            // so HideMeasuringTape can switch it off.
            if (_measuringType == MeasuringTypes.FreeStyle)
            {
                _mainMeasuringTool = new MeasuringTool
                {
                    LineRenderer = _sm.CustomerViewsMeasurementAR_LineRenderer_Yellow,
                    DistanceGrp = _sm.CustomerViewsMeasurementAR_DistanceGrp_Yellow,
                    DistancePanel = _sm.CustomerViewsMeasurementAR_DistancePanel_Yellow
                };
                
                _additionalMeasuringTool = new MeasuringTool
                {
                    LineRenderer = _sm.CustomerViewsMeasurementAR_LineRenderer_Blue,
                    DistanceGrp = _sm.CustomerViewsMeasurementAR_DistanceGrp_Blue,
                    DistancePanel = _sm.CustomerViewsMeasurementAR_DistancePanel_Blue
                };
            }
            else
            {
                _mainMeasuringTool = new MeasuringTool
                {
                    LineRenderer = _sm.CustomerViewsMeasurementAR_LineRenderer_Blue,
                    DistanceGrp = _sm.CustomerViewsMeasurementAR_DistanceGrp_Blue,
                    DistancePanel = _sm.CustomerViewsMeasurementAR_DistancePanel_Blue
                };

                _additionalMeasuringTool = new MeasuringTool
                {
                    LineRenderer = _sm.CustomerViewsMeasurementAR_LineRenderer_Yellow,
                    DistanceGrp = _sm.CustomerViewsMeasurementAR_DistanceGrp_Yellow,
                    DistancePanel = _sm.CustomerViewsMeasurementAR_DistancePanel_Yellow
                };
            }
        }

        private bool CheckConditionsToShowDescription()
        {
            // false if it's already checked OR
            //          it's an extra measurement
            if (_tutorialChecked || _currentMeasurementIdx >= _product.RequiredMeasurements.Count)
                return false;

            return true;
        }

        private void DownloadAllMeasurementIcons()
        {

            // Icons are fetched through the storage manager, and InitializeView waits for the
            // callback.
            _product.DownloadMeasurementIcons(_sm.StorageManager, OnIconsDownloaded, true, true);
        }

        private void OnIconsDownloaded()
        {
            AppManager.SetLoadingScreen(false);
            InitializeView();
        }

        private void HideMeasuringTools()
        {
            // Works on the scene objects directly, so it runs before any MeasuringTool has been
            // built. The measure root is switched on so that later points can appear.
            _sm.CustomerViewsMeasurementAR_LineRenderer_Yellow.enabled = false;
            _sm.CustomerViewsMeasurementAR_DistanceGrp_Yellow.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_LineRenderer_Blue.enabled = false;
            _sm.CustomerViewsMeasurementAR_DistanceGrp_Blue.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.SetActive(true);
            _startPoint?.SetActive(false);
            _endPoint?.SetActive(false);
        }

        private IEnumerator RecordFrame(Action<Texture2D> callback)
        {
            // Capture runs after this frame has rendered with the UI changes made just before the
            // coroutine started.
            yield return new WaitForEndOfFrame();
            callback(ScreenshotUtility.TakeScreenshot());
        }
    }
}
