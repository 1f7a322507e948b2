/*
 * Drives a two-tap augmented-reality tape measure. After camera access succeeds, UpdateLogic calls
 * Measuring each frame, which raycasts the first touch into the scene, sets the start point on the
 * first tap and the end point on the second, and redraws the tape while the finger drags. Lifting
 * the finger after the second tap computes the distance, scales it by MeasurementFactor, rounds it
 * to two decimals and shows it in a popup whose Retry resets state through InitializeView. A
 * separate screenshot path hides the controls for one frame, captures it, then exports it locally
 * or uploads it as a shared file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ARInstantMeasurementState : ARState
    {
        #region CS_DECLARATIONS

        private Aldalix.FiniteStateMachine.State _callerState;

        /// <summary>
        /// Number of taps in one measurement: step 1 places the start point and step 2 the end
        /// point. The tape line and its labels appear only once the step reaches this count.
        /// </summary>
        private const int MeasuringStepsCount = 2;
        /// <summary>
        /// Added to the touch position in screen pixels before the raycast. Unity screen y grows
        /// upward, so the ray passes 150 pixels above the fingertip and the hit lands above the
        /// finger rather than under it.
        /// </summary>
        private readonly Vector2 _measuringScreenPointOffset = new Vector2(0.0f, 150.0f);
        /// <summary>
        /// Multiplies every raw world distance before display. A world distance of 0.5 becomes 0.5
        /// × 39.37 = 19.685, which EndMeasuring rounds to 19.69 and shows as "19.69 in.".
        /// </summary>
        private const float MeasurementFactor = 39.37f;

        /// <summary>
        /// True between StartMeasuring and EndMeasuring. Together with _hasPopupVisible it gates
        /// CanMeasure.
        /// </summary>
        private bool _isMeasuring;
        /// <summary>
        /// Set while the result popup is open, so touches do not move the points behind it.
        /// UpdateUI also reads it to disable the back button.
        /// </summary>
        private bool _hasPopupVisible;
        /// <summary>
        /// False while the dropdown is still offered. The first touch that hits the scene locks the
        /// type, builds the markers and tools, and sets this to true.
        /// </summary>
        private bool _measuringTypeChosen;

        /// <summary>
        /// 0 before any tap, 1 after the first Began touch that hits, 2 after the second. Measuring
        /// uses it to choose which position a hit writes.
        /// </summary>
        private int _measuringStep;

        private float _currentValue;

        /// <summary>
        /// Marker objects instantiated by CreateMeasuringPoints under the AR measure root. They are
        /// destroyed and rebuilt each time a type is locked in.
        /// </summary>
        private GameObject _startPoint;
        private GameObject _endPoint;

        /// <summary>
        /// Raw hit points in world space. Distances are computed from these, while the markers only
        /// mirror them.
        /// </summary>
        private Vector3 _startPos;
        private Vector3 _endPos;

        private const float MeshShowDuration = 4f;

        private MeasuringTypes _measuringType;
        /// <summary>
        /// Main and additional tools wrap the shared yellow and blue renderers.
        /// CreateMeasuringTools swaps which colour plays which role according to the measuring
        /// type.
        /// </summary>
        private MeasuringTool _mainMeasuringTool;
        private MeasuringTool _additionalMeasuringTool;
        /// <summary>
        /// Dropdown index i maps to element i of this list, so the list must be built in the same
        /// order as the dropdown options.
        /// </summary>
        private List<MeasuringTypes> _allowedMeasurementOptions;

        Texture2D _photoTexture;
        private SharedFile _lastSharedFile;

        #endregion


        #region STATE_MANAGEMENT

        public ARInstantMeasurementState(AppStateMachine stateMachine, string name = "ARInstantMeasurementState") : base(name, stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
        }

        /// <summary>
        /// Success counterpart of OnPermissionFailed, whose popup asks for camera access. It wires
        /// the three controls; Exit removes the same listeners, so the two must stay paired or
        /// handlers pile up across visits.
        /// </summary>
        protected override void OnPermissionSuccess()
        {
            base.OnPermissionSuccess();

            HideMeasuringTools();

            _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = true;

            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.gameObject.SetActive(true);
            _sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(true);
            _sm.CustomerViewsMeasurementAR_Button_TakeScreenshot.gameObject.SetActive(true);

            _sm.CustomerViewsMeasurementAR_Button_TakeScreenshot.onClick.AddListener(TakeScreenShot);
            _sm.CustomerViewsMeasurementAR_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.onValueChanged.AddListener(OnDropdownValueChanged);

            AppManager.SetLoadingScreen(false);
            InitializeView();

        }

        /// <summary>
        /// Cancel calls _sm.Back and Open Settings calls OpenSettingsClicked.
        /// </summary>
        protected override void OnPermissionFailed()
        {
            _sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Open Settings", "AxioAR needs access to your camera to take measurements using augmented reality.\n\nPlease enable camera permissions in your device settings to continue.", _sm.Back, OpenSettingsClicked);
        }

        /// <summary>
        /// Resets the dropdown to its first entry and unhooks the listeners added in
        /// OnPermissionSuccess, then hides every panel and popup through HideAll.
        /// </summary>
        public override void Exit()
        {
            base.Exit();

            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.value = 0;
            _sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = false;

            _sm.CustomerViewsMeasurementAR_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);
            _sm.CustomerViewsMeasurementAR_Button_TakeScreenshot.onClick.RemoveListener(TakeScreenShot);

            _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.SetActive(false);
            _sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_Button_TakeScreenshot.gameObject.SetActive(false);

            HideAll();
        }

        /// <summary>
        /// Measuring runs here once per frame, so all touch handling is polled rather than event
        /// driven.
        /// </summary>
        public override void UpdateLogic()
        {
            base.UpdateLogic();

            Measuring();
        }

        #endregion

        #region UI


        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        /// <summary>
        /// Maps the chosen index into _allowedMeasurementOptions. The value takes effect when the
        /// first hit builds the markers and tools for that type.
        /// </summary>
        private void OnDropdownValueChanged(int value)
        {
            _measuringType = _allowedMeasurementOptions[value];
        }

        /// <summary>
        /// Full reset used on entry and on Retry. It clears the flags, step and value, closes every
        /// popup this state can show, offers the type dropdown again and then re-arms measuring.
        /// </summary>
        private void InitializeView()
        {
            _isMeasuring = false;
            _hasPopupVisible = false;
            _measuringTypeChosen = false;

            _sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.Close();
            _sm.CustomerViewsMeasurementAR_Popup_Measurement.Close();
            _sm.Popup_ConfirmationPopup_Title.Close();
            _sm.Popup_ConfirmationPopup_TitleInput.Close();

            _currentValue = 0;
            _measuringStep = 0;

            UpdateUI();
            ShowMeasuringTypeDropdown();
            StartMeasuring();
        }
        /// <summary>
        /// The back button is disabled while the result popup is open, leaving the popup's Exit and
        /// Retry as the ways forward.
        /// </summary>
        private void UpdateUI()
        {
            _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = !_hasPopupVisible;
        }
        private void HideAll()
        {
            _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.SetActive(false);
            _sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.gameObject.SetActive(false);

            _sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.Close();
            _sm.CustomerViewsMeasurementAR_Popup_Measurement.Close();
            _sm.Popup_ConfirmationPopup_Title.Close();
            _sm.Popup_ConfirmationPopup_TitleInput.Close();
            _sm.AR_Popup_MeasurementDescription.Close();
            _sm.CustomerViewsMeasurementAR_Popup_InstantMeasure.Close();

            HideMeasuringTools();
        }

        #endregion

        #region MEASURING_LOGIC

        private void StartMeasuring()
        {
            _isMeasuring = true;

            UpdateMeasuringTapeVisibility();
            UpdateUI();
        }

        /// <summary>
        /// Picks the distance formula by type from the stored hit points, rounds the result to two
        /// decimals and opens the result popup. Retry goes back through InitializeView and Exit
        /// leaves the state.
        /// </summary>
        private void EndMeasuring()
        {
            _isMeasuring = false;
            
            // For start (0,0,0) and end (3,4,0), the raw distances are 5 for FreeStyle, 3 for
            // Horizontal and 4 for Vertical. After the factor they become 196.85, 118.11 and
            // 157.48.
            var distance = _measuringType switch
            {
                MeasuringTypes.FreeStyle => GetDistance(_startPos, _endPos, MeasurementFactor),
                MeasuringTypes.Horizontal => GetHorizontalDistance(_startPos, _endPos, MeasurementFactor),
                MeasuringTypes.Vertical => GetVerticalDistance(_startPos, _endPos, MeasurementFactor)
            };
            
            _currentValue = (float)Math.Round(distance, 2);
            //display measurement popup with current value
            _hasPopupVisible = true;
            _sm.CustomerViewsMeasurementAR_Popup_InstantMeasure.Display(false, false, "Exit", "Retry", "Result",
                                                                        _currentValue.ToString("F2") + " in.", OnShowLastMeasurementConfirmationPanel_Exit,
                                                                        OnShowLastMeasurementConfirmationPanel_Retry);
            UpdateUI();
        }

        /// <summary>
        /// Per-frame touch handler. The guards run in this order: measuring must be active with no
        /// popup, a touch must exist, and IsPointerOverUI must report false. Only the first touch
        /// is read.
        /// </summary>
        private void Measuring()
        {
            if (!CanMeasure())
            {
                return;
            }

            if (Input.touchCount == 0)
            {
                return;
            }

            if (IsPointerOverUI())
            {
                return;
            }

            Touch touch = Input.GetTouch(0);

            // Finishing is checked before the phase filter because Ended is neither Began nor
            // Moved. Lifting the finger after the first tap (step 1) falls through to that filter
            // and is ignored.
            if ((touch.phase == TouchPhase.Ended) && (_measuringStep >= MeasuringStepsCount))
            {
                EndMeasuring();
                return;
            }

            if ((touch.phase != TouchPhase.Began) && (touch.phase != TouchPhase.Moved))
            {
                return;
            }

            // Rays reach 1000 units. A miss shows the scan prompt and returns before the step
            // counter changes, so a tap that finds no surface does not count.
            if (!Physics.Raycast(Camera.main!.ScreenPointToRay(touch.position + _measuringScreenPointOffset), out var hit, 1000f))
            {
                ShowAdditionalScanRequired();
                return;
            }

            // The first successful hit locks in the dropdown choice. This must come before the
            // step increment below, because UpdateMeasuringTapeVisibility can only reveal markers
            // and tools once they exist.
            if (!_measuringTypeChosen)
            {
                HideMeasuringTypeDropdown();
            }

            if (_sm.ARManager.IsMeshVisible)
            {
                _sm.Popup_ScanRequiredMessage.ForceHide();
            }

            // Only Began advances the step. Moved keeps rewriting the current point, so dragging
            // after a tap slides the start point (step 1) or the end point (step 2) across the
            // surface.
            if (touch.phase == TouchPhase.Began)
            {
                _measuringStep++;
                UpdateMeasuringTapeVisibility();
            }

            switch (_measuringStep)
            {
                case 1:
                    _startPos = hit.point;
                    break;
                case 2:
                    _endPos = hit.point;
                    break;
            }

            UpdateMeasuringTapeShape(_startPos, _endPos);
        }

        /// <summary>
        /// True only when measuring is active and no result popup is open.
        /// </summary>
        private bool CanMeasure()
        {
            var canMeasure = _isMeasuring;
            if (_hasPopupVisible)
            {
                canMeasure = false;
            }

            return canMeasure;
        }

        /// <summary>
        /// Moves both markers and the main line to the given positions. FreeStyle labels the
        /// straight segment. The other types draw the additional line from the start to the
        /// projected corner and label that leg, while the main line still shows the direct segment.
        /// </summary>
        private void UpdateMeasuringTapeShape(Vector3 startPosition, Vector3 endPosition)
        {
            _startPoint.transform.position = startPosition;
            _endPoint.transform.position = endPosition;

            _mainMeasuringTool.LineRenderer.SetPosition(0, startPosition);
            _mainMeasuringTool.LineRenderer.SetPosition(1, _endPoint.transform.position);

            // Half the marker's world-space width, handed to the distance panels along with the
            // points.
            float offset = _startPoint.transform.lossyScale.x * 0.5f;
            
            if (_measuringType == MeasuringTypes.FreeStyle)
            {
                var distance = GetDistance(_startPos, _endPos, MeasurementFactor);
                _mainMeasuringTool.DistancePanel.SetMeasurement(startPosition, endPosition, distance);
                _mainMeasuringTool.DistancePanel.SetPoints(startPosition, endPosition, offset);
            }
            else
            {
                // With start (0,0,0) and end (3,4,0), the horizontal corner is (3,0,0) and the
                // vertical corner is (0,4,0). The additional line therefore spans 3 or 4 units.
                var projectionPoint = _measuringType == MeasuringTypes.Horizontal ? GetHorizontalProjectionPoint(startPosition, endPosition) : GetVerticalProjectionPoint(startPosition, endPosition);
                var distance = _measuringType == MeasuringTypes.Horizontal ? GetHorizontalDistance(startPosition, endPosition, MeasurementFactor) : GetVerticalDistance(startPosition, endPosition, MeasurementFactor);

                _additionalMeasuringTool.LineRenderer.SetPosition(0, startPosition);
                _additionalMeasuringTool.LineRenderer.SetPosition(1, projectionPoint);

                _additionalMeasuringTool.DistancePanel.SetMeasurement(startPosition, projectionPoint, distance);
                _additionalMeasuringTool.DistancePanel.SetPoints(startPosition, endPosition, offset);
            }
        }

        /// <summary>
        /// Shows the start marker from step 1, and the end marker plus the lines and labels from
        /// step 2. It returns early while no tools exist, as on first entry. It also skips the
        /// additional tool for FreeStyle, which has no projected leg.
        /// </summary>
        private void UpdateMeasuringTapeVisibility()
        {
            _startPoint?.SetActive(_measuringStep >= 1);
            _endPoint?.SetActive(_measuringStep >= 2);

            if (_mainMeasuringTool == null) return;
            
            _mainMeasuringTool.LineRenderer.enabled = _measuringStep >= MeasuringStepsCount;
            _mainMeasuringTool.DistanceGrp.gameObject.SetActive(_measuringStep >= MeasuringStepsCount);

            if (_measuringType == MeasuringTypes.FreeStyle) return;
            
            _additionalMeasuringTool.DistanceGrp.gameObject.SetActive(_measuringStep >= MeasuringStepsCount);
            _additionalMeasuringTool.LineRenderer.enabled = _measuringStep >= MeasuringStepsCount;
        }

        /// <summary>
        /// Acts like UpdateMeasuringTapeVisibility at step 0, but hides the additional tool
        /// whatever the type.
        /// </summary>
        private void HideMeasuringTape()
        {
            _startPoint?.SetActive(false);
            _endPoint?.SetActive(false);

            if (_mainMeasuringTool == null) return;
            
            _mainMeasuringTool.LineRenderer.enabled = false;
            _mainMeasuringTool.DistanceGrp.gameObject.SetActive(false);

            _additionalMeasuringTool.DistanceGrp.gameObject.SetActive(false);
            _additionalMeasuringTool.LineRenderer.enabled = false;
        }

        /// <summary>
        /// Resets the type choice to FreeStyle and rebuilds the option list from every
        /// MeasuringTypes value, in the order Enum.GetValues returns them. It also hides any tape
        /// left from a previous measurement.
        /// </summary>
        private void ShowMeasuringTypeDropdown()
        {
            _measuringTypeChosen = false;
            _sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = true;

            HideMeasuringTape();
            HideMeasuringTools();
            UpdateUI();

            _allowedMeasurementOptions = Enum.GetValues(typeof(MeasuringTypes)).Cast<MeasuringTypes>().ToList();

            PopulateDropDown();

            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.value = 0;
            _measuringType = MeasuringTypes.FreeStyle;
        }

        /// <summary>
        /// Inserts a space before each capital letter except the first, then upper-cases the
        /// result. FreeStyle becomes "FREE STYLE" and Horizontal becomes "HORIZONTAL".
        /// </summary>
        private void PopulateDropDown()
        {
            var newOptions = _allowedMeasurementOptions.Select(t => System.Text.RegularExpressions.Regex.Replace(t.ToString(), "(?<!^)(?=[A-Z])", " ").ToUpperInvariant()).ToList();

            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.ClearOptions();
            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.AddOptions(newOptions);
        }

        /// <summary>
        /// Locks the chosen type: hides the dropdown canvas and builds markers and tools coloured
        /// for that type.
        /// </summary>
        private void HideMeasuringTypeDropdown()
        {
            _sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = false;

            _measuringTypeChosen = true;

            CreateMeasuringPoints();
            CreateMeasuringTools();
            UpdateUI();
        }

        /// <summary>
        /// Reveals the scanned mesh using MeshShowDuration and shows the scan-required message.
        /// Measuring calls it on every frame in which a Began or Moved touch misses.
        /// </summary>
        private void ShowAdditionalScanRequired()
        {
            _sm.ARManager.ShowMesh(true, MeshShowDuration);
            _sm.Popup_ScanRequiredMessage.Display(3f);
        }

        #endregion

        #region CONFIRMATION_LOGIC
        
        
        /// <summary>
        /// Starts a fresh measurement. InitializeView resets the step to 0 and offers the dropdown
        /// again, so the user may pick a new type.
        /// </summary>
        private void OnShowLastMeasurementConfirmationPanel_Retry()
        {
            _hasPopupVisible = false;
            InitializeView();
        }

        private void OnShowLastMeasurementConfirmationPanel_Exit()
        {
            _sm.Back();
        }

        #endregion

        #region MEASURING_TOOLS_LOGIC
        
        private float GetDistance(Vector3 start, Vector3 end, float factor)
        {
            return Vector3.Distance(start, end) * factor;
        }

        /// <summary>
        /// Keeps point1's x and z and takes point2's height, giving the corner straight above or
        /// below the start. The distance from point1 to that corner is the height difference.
        /// </summary>
        private Vector3 GetVerticalProjectionPoint(Vector3 point1, Vector3 point2)
        {
            return new Vector3(point1.x, point2.y, point1.z);
        }

        /// <summary>
        /// Keeps point1's height and takes point2's x and z, so the distance from point1 is the
        /// flat distance in the x-z plane, ignoring height.
        /// </summary>
        private Vector3 GetHorizontalProjectionPoint(Vector3 point1, Vector3 point2)
        {
            return new Vector3(point2.x, point1.y, point2.z);
        }

        private float GetVerticalDistance(Vector3 point1, Vector3 point2, float factor = 1f)
        {
            var objectPosition = GetVerticalProjectionPoint(point1, point2);
            var distance = Vector3.Distance(point1, objectPosition);
            return distance * factor;
        }

        private float GetHorizontalDistance(Vector3 point1, Vector3 point2, float factor = 1f)
        {
            var objectPosition = GetHorizontalProjectionPoint(point1, point2);
            var distance = Vector3.Distance(point1, objectPosition);
            return distance * factor;
        }

        /// <summary>
        /// Destroys any markers from an earlier measurement, then instantiates two new ones at the
        /// origin under the measure root. They use the yellow prefab for FreeStyle and blue
        /// otherwise, and stay hidden until a step reveals them.
        /// </summary>
        private void CreateMeasuringPoints()
        {
            if (_startPoint)
            {
                UnityEngine.Object.Destroy(_startPoint);
            }

            if (_endPoint)
            {
                UnityEngine.Object.Destroy(_endPoint);
            }

            var measurePrefab = _measuringType == MeasuringTypes.FreeStyle ? _sm.CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Yellow : _sm.CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Blue;

            _startPoint = UnityEngine.Object.Instantiate(measurePrefab, Vector3.zero, Quaternion.identity, _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.transform);
            _endPoint = UnityEngine.Object.Instantiate(measurePrefab, Vector3.zero, Quaternion.identity, _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.transform);

            _startPoint.SetActive(false);
            _endPoint.SetActive(false);
        }

        /// <summary>
        /// FreeStyle uses yellow as the main tool. The other types use blue as main and yellow for
        /// the projected leg, so the main tool's colour matches the markers from
        /// CreateMeasuringPoints.
        /// </summary>
        private void CreateMeasuringTools()
        {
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

        /// <summary>
        /// Turns off both colour sets directly through _sm rather than through the tool objects, so
        /// it works before any tool exists. It also activates the measure root, which must be
        /// active for its child markers and lines to render.
        /// </summary>
        private void HideMeasuringTools()
        {
            _sm.CustomerViewsMeasurementAR_LineRenderer_Yellow.enabled = false;
            _sm.CustomerViewsMeasurementAR_DistanceGrp_Yellow.gameObject.SetActive(false);
            
            _sm.CustomerViewsMeasurementAR_LineRenderer_Blue.enabled = false;
            _sm.CustomerViewsMeasurementAR_DistanceGrp_Blue.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.SetActive(true);

            _startPoint?.SetActive(false);
            _endPoint?.SetActive(false);
        }
        
        #endregion
        
        #region SCREENSHOT
        
        private void TakeScreenShot()
        {
            _sm.StartCoroutine(RecordFrame(RecordFrameCallback));
        }

        /// <summary>
        /// Hides the back button, dropdown, panel and screenshot button, then waits for the end of
        /// the frame so the capture holds the rendered scene without them. EnableUI restores them;
        /// it is passed to the preview popup and called after saving or sharing.
        /// </summary>
        IEnumerator RecordFrame(Action<Texture2D> callback)
        {
            _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = false;

            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(false);
            _sm.CustomerViewsMeasurementAR_Button_TakeScreenshot.gameObject.SetActive(false);

            yield return new WaitForEndOfFrame();

            callback.Invoke(Aldalix.ScreenshotUtility.TakeScreenshot());
        }

        private void RecordFrameCallback(Texture2D texture)
        {
            _photoTexture = texture;

            _sm.Popup_Screenshot.Display(_photoTexture, OnShare, OnSave, EnableUI);
        }

        private void EnableUI()
        {
            _sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = true;

            _sm.CustomerViewsMeasurementAR_MeasuringDropdown.gameObject.SetActive(true);
            _sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(true);
            _sm.CustomerViewsMeasurementAR_Button_TakeScreenshot.gameObject.SetActive(true);
        }

        /// <summary>
        /// Writes the JPEG to the temporary cache as fileName.jpg, replacing any file of that name,
        /// then hands that path to the desktop or native file picker. The picker callback ignores
        /// the success flag and restores the UI either way.
        /// </summary>
        void OnSave(string fileName)
        {
            // Save the texture to device
            var jpgBytes = _photoTexture.EncodeToJPG();
            var filePath = System.IO.Path.Combine(Application.temporaryCachePath, $"{fileName}.jpg");
            System.IO.File.WriteAllBytes(filePath, jpgBytes);

            if (AppManager.instance.isDesktop)
            {
                DesktopFilePicker.ExportFile(filePath, (success) =>
                {
                    AppManager.SetLoadingScreen(false);
                    EnableUI();
                });
            }
            else
            {
                NativeFilePicker.ExportFile(filePath, (success) =>
                {
                    AppManager.SetLoadingScreen(false);
                    EnableUI();
                });
            }
        }

        /// <summary>
        /// Encodes the photo as JPEG again and uploads it to cloud storage. Only the success
        /// callback chains onward: AddSharedFileToDb2 records the SharedFile in the database, then
        /// AddSharedFileToDbSuccessful clears loading and restores the UI. _lastSharedFile carries
        /// the file between these asynchronous steps.
        /// </summary>
        private void OnShare(string fileName)
        {
            var genericFile = new GenericFile(_sm.AuthManager.User.CompanyId, $"{fileName}.jpg", _photoTexture.EncodeToJPG());
            _lastSharedFile = new SharedFile(genericFile, _sm.AuthManager.User.Id, _sm.AuthManager.User.AssociatedUserId, _sm.AuthManager.User.CompanyId, null);

            _sm.StartCoroutine(_sm.StorageManager.Upload(_lastSharedFile.GenericFile.File, genericFile.GetFirebaseStoragePath(), _lastSharedFile.GenericFile.FileDisplayName, OnFileUploadedToCloudStorageSuccess, null, null, true, true));
        }

        private void OnFileUploadedToCloudStorageSuccess()
        {
            AddSharedFileToDb2();
        }

        private void AddSharedFileToDb2()
        {
            _lastSharedFile.AddOrUpdateDb(AddSharedFileToDbSuccessful, null, null, true, false);
        }

        private void AddSharedFileToDbSuccessful()
        {
            AppManager.SetLoadingScreen(false);
            EnableUI();
            _sm.Popup_SuccessMessagePopup.Display("Screenshot saved to your shared files", 3f);
        }

        #endregion
    }
}
