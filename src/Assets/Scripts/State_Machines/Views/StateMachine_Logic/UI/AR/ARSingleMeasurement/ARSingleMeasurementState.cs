/*
 * Runs one augmented-reality measurement of a project. It is entered with a project id and a
 * measurement index, loads the project, and downloads that measurement's icon when the product has
 * one. It then collects two touch points by raycasting each frame, turns the distance into a
 * rounded value and asks the user to confirm or retry. After confirmation it takes a photo,
 * uploads it and saves the project, then returns to the project measurements state.
 * EvaluateNextAction is the single dispatcher, re-entered after each step, and it picks the next
 * step from the boolean flags and the measurement's IsMeasured and IsMeasurementConfirmed values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Aldalix.FiniteStateMachine;
using ConfirmationPopup = App.ConfirmationPopup;

namespace App
{
	public class ARSingleMeasurementState : ARState
	{
		// private references
		private Project _project;
		private Product _product;
		private string _projectId;
		private State _callerState;
		/// <summary>
		/// Indexes both _project.Measurements and _product.RequiredMeasurements, so the two lists
		/// are assumed to line up.
		/// </summary>
		private int _currentMeasurementIdx;
		/// <summary>
		/// Counts taps in the current measurement: 0 means no point yet, 1 means the start point
		/// follows the finger, and 2 means the end point follows it. StartMeasuring and
		/// InitializeView reset it to 0.
		/// </summary>
		private int _measuringStep = 1;
		private const int MeasuringStepsCount = 2;
		/// <summary>
		/// Multiplies Unity world distances; the confirmation panel shows the result with an " in."
		/// suffix.
		/// </summary>
		private const float MeasurementFactor = 39.37f;
		private const float MeshShowDuration = 4f;
		/// <summary>
		/// Added to the touch position before raycasting, so the ray starts 150 pixels above the
		/// finger.
		/// </summary>
		private readonly Vector2 _measuringScreenPointOffset = new(0, 150);

		/// <summary>
		/// Set only after the user confirms. Together with IsMeasurementConfirmed it sends
		/// EvaluateNextAction to the photo step.
		/// </summary>
		private bool _hasFinishedTakingMeasurements;
		private bool _isMeasuring;
		/// <summary>
		/// While true, Measuring ignores touches and the main back button stays disabled (see
		/// UpdateUI).
		/// </summary>
		private bool _hasPopupVisible;
		/// <summary>
		/// False while the type dropdown is still offered. The first raycast hit during a touch
		/// locks the type and builds the points and tools.
		/// </summary>
		private bool _measuringTypeChosen;
		/// <summary>
		/// Makes the description popup appear at most once per InitializeView.
		/// </summary>
		private bool _tutorialChecked;
		private bool _pictureTaken;
		private ProjectMeasurement _projectMeasurement;
		private GameObject _startPoint;
		private GameObject _endPoint;
		private Vector3 _startPos;
		private Vector3 _endPos;
		private MeasuringTypes _measuringType;
		private MeasuringTool _mainMeasuringTool;
		private MeasuringTool _additionalMeasuringTool;
		private List<MeasuringTypes> _allowedMeasurementOptions;
		private Texture2D _lastPhotoTexture;
		private ProjectPhoto _projectPhoto;

		/// <summary>
		/// The state machine is kept so the state can reach the shared UI, AR and storage objects
		/// it exposes.
		/// </summary>
		public ARSingleMeasurementState(AppStateMachine stateMachine, string name = "ARSingleMeasurementState") : base(name, stateMachine)
		{
			_sm = stateMachine;
		}

		//LIFECYCLE METHODS
		protected override void OnPermissionSuccess()
		{
			// Reads parameters after the base permission handling; Validate has already checked
			// their count and runtime types.
			base.OnPermissionSuccess();
			_projectId = (string)parameters[0];
			_currentMeasurementIdx = (int)parameters[1];
			// HideMeasuringTools also activates the AR measure root, so the root is live before
			// any points are created under it.
			HideMeasuringTools();

			// INIT TEXTMESH PRO DROPDOWN FOR UI
			_sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = false;
			_sm.CustomerViewsMeasurementAR_MeasuringDropdown.gameObject.SetActive(true);
			_sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(true);
			// Listeners added here are removed in Exit, so entering the state again does not
			// register them twice.
			_sm.CustomerViewsMeasurementAR_Button_Back.onClick.AddListener(OnButtonBackClicked);
			_sm.CustomerViewsMeasurementAR_MeasuringDropdown.onValueChanged.AddListener(OnDropdownValueChanged);

			Project project = new(_projectId);
			// Continues in OnGetProjectSuccess or OnGetProjectFailure when the project request
			// completes.
			_sm.StartCoroutine(project.GetWithTask<Project>(OnGetProjectSuccess, OnGetProjectFailure, false, false, true));
		}

		protected override void OnPermissionFailed()
		{
			// Cancel goes back through the state machine; the other button opens the device
			// settings.
			_sm.Popup_ConfirmationPopup_PermissionRequirement.Display(false, false, "Cancel", "Open Settings", "QuaririaAR needs access to your camera to take measurements using augmented reality.\n\nPlease enable camera permissions in your device settings to continue.", _sm.Back, OpenSettingsClicked);
		}
		
		public override void Exit()
		{
			base.Exit();
			//CLEANUP TEXTMESH PRO DROPDOWN
			_sm.CustomerViewsMeasurementAR_MeasuringDropdown.value = 0;
			_sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = false;

			_sm.CustomerViewsMeasurementAR_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
			_sm.CustomerViewsMeasurementAR_MeasuringDropdown.onValueChanged.RemoveListener(OnDropdownValueChanged);

			_sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.SetActive(false);
			_sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(false);

			HideAll();
		}
		
		public override void UpdateLogic()
		{
			base.UpdateLogic();
			// Touch handling runs every frame, but Measuring does nothing unless CanMeasure allows
			// it.
			Measuring();
		}

		//PUBLIC METHODS
		public override bool Validate()
		{
			// Checks the exact runtime types, so a null, a long or any other boxed number in place
			// of the index fails validation.
			if (parameters.Length != 2)
			{
				return false;
			}

			if (parameters[0] == null || parameters[0].GetType() != typeof(string))
			{
				return false;
			}

			if (parameters[1] == null || parameters[1].GetType() != typeof(int))
			{
				return false;
			}

			return true;
		}
		
		//PRIVATE METHODS
		private void OnGetProjectSuccess(Project project)
		{
			_project = project;
			_product = project.Product;

			AppManager.SetLoadingScreen(false);

			// A project without a product skips the icon download and the description popup, and
			// the dropdown falls back to every measuring type.
			if (_product == null)
			{
				InitializeView();
				return;
			}

			if (_product.RequiredMeasurements.Count > 0)
			{
				// An index past the required list, or a measurement without an icon, skips the
				// download and starts the view at once.
				if (_currentMeasurementIdx > _product.RequiredMeasurements.Count - 1 || _product.RequiredMeasurements[_currentMeasurementIdx].Icon == null)
				{
					InitializeView();
					return;
				}

				DownloadIcon(_product.RequiredMeasurements[_currentMeasurementIdx]);
			}
			else
			{
				// A product with no required measurements cannot be measured, so the user sees an
				// error and the state leaves.
				_sm.Popup_ErrorMessagePopup.Display("The product you've selected requires at least 1 required measurement. Please contact your company's representative.", 3f);
				CustomBack();
			}
		}

		private void OnGetProjectFailure(string error)
		{
			CustomBack();
		}
		
		void OnButtonBackClicked()
		{
			CustomBack();
		}
		
		private void OnDropdownValueChanged(int value)
		{
			// Maps the dropdown index through the current option list, so that list must be
			// assigned before the dropdown's options or value change.
			_measuringType = _allowedMeasurementOptions[value];
		}

		private void OnTutorialGotClicked()
		{
			_hasPopupVisible = false;
			UpdateUI();

			_tutorialChecked = true;
			EvaluateNextAction();
		}
		
		/// <summary>
		/// Resets every flag, closes leftover popups and starts the flow. It is reached after the
		/// project load, or after the icon download succeeds or fails.
		/// </summary>
		private void InitializeView()
		{
			_measuringStep = 0;
			_isMeasuring = false;
			_hasPopupVisible = false;
			_hasFinishedTakingMeasurements = false;
			_measuringTypeChosen = false;
			_tutorialChecked = false;
			_pictureTaken = false;

			_sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.Close();
			_sm.CustomerViewsMeasurementAR_Popup_Measurement.Close();
			_sm.Popup_ConfirmationPopup_Title.Close();
			_sm.Popup_ConfirmationPopup_TitleInput.Close();

			EvaluateNextAction();
		}
		
		/// <summary>
		/// Decides in this order. A finished or already confirmed measurement goes to the photo
		/// step, or leaves once the photo is saved. An unmeasured one shows the description first,
		/// then the type dropdown and touch measuring. A measured but unconfirmed one shows the
		/// Retry/Confirm panel.
		/// </summary>
		private void EvaluateNextAction()
		{
			if (_hasFinishedTakingMeasurements || _project.Measurements[_currentMeasurementIdx].IsMeasurementConfirmed)
			{
				if (_pictureTaken == false)
				{
					StartTakingPicture();
				}
				else
				{
					_sm.ChangeState(_sm.projectMeasurementsState, false, false, _project.Id);
				}
			}
			else
			{
				if (_project.Measurements[_currentMeasurementIdx].IsMeasured == false)
				{
					if (CheckConditionsToShowDescription())
					{
						_hasPopupVisible = true;
						UpdateUI();
						// The dropdown stays disabled behind the description; OnTutorialGotClicked
						// clears the popup flag and runs this method again.
						_sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = false;
						_sm.AR_Popup_MeasurementDescription.Open(_product.RequiredMeasurements[_currentMeasurementIdx], OnTutorialGotClicked);
					}
					else
					{
						ShowMeasuringTypeDropdown();
						StartMeasuring();
					}
				}
				else
				{
					ShowLastMeasurementConfirmationPanel();
				}
			}
		}
		
		private void UpdateUI()
		{
			// The main back button is usable only while no popup owns the screen.
			_sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = _hasPopupVisible == false;
		}

		private void HideAll()
		{
			_sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.SetActive(false);
			_sm.CustomerViewsMeasurementAR_Canvas_MainPanel.gameObject.SetActive(false);
			_sm.CustomerViewsMeasurementAR_MeasuringDropdown.gameObject.SetActive(false);
			_sm.CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton.enabled = false;

			_sm.CustomerViewsMeasurementAR_Popup_ScreenshotPreview.Close();
			_sm.CustomerViewsMeasurementAR_TakeMeasurementPopup.Close();
			_sm.CustomerViewsMeasurementAR_Popup_Measurement.Close();
			_sm.Popup_ConfirmationPopup_Title.Close();
			_sm.Popup_ConfirmationPopup_TitleInput.Close();
			_sm.AR_Popup_MeasurementDescription.Close();
			_sm.CustomerViewsMeasurementAR_TakePictureTool.Close();
			HideMeasuringTools();
		}
		
		private void StartMeasuring()
		{
			// Arms touch handling in Measuring; step 0 hides both points and the lines until the
			// first tap.
			_isMeasuring = true;
			_measuringStep = 0;
			UpdateMeasuringTapeVisibility();

			UpdateUI();
		}

		private void EndMeasuring()
		{
			_isMeasuring = false;
			// Keeps the previous value in LastValue before overwriting it, so Retry can restore
			// it.
			_project.Measurements[_currentMeasurementIdx].LastValue = _project.Measurements[_currentMeasurementIdx].Value;
			_project.Measurements[_currentMeasurementIdx].IsMeasured = true;

			// Example with start (0,0,0) and end (1,2,0). FreeStyle gives √5 × 39.37 ≈ 88.04,
			// Horizontal gives 1 × 39.37 = 39.37 and Vertical gives 2 × 39.37 = 78.74.
			float result = _measuringType switch
			{
				MeasuringTypes.FreeStyle => GetDistance(_startPos, _endPos, MeasurementFactor),
				MeasuringTypes.Horizontal => GetHorizontalDistance(_startPos, _endPos, MeasurementFactor),
				MeasuringTypes.Vertical => GetVerticalDistance(_startPos, _endPos, MeasurementFactor),
				_ => throw new System.ArgumentOutOfRangeException()
			};
			// Rounded to two decimals, which matches the "F2" format used in the confirmation
			// panel.
			_project.Measurements[_currentMeasurementIdx].Value = (float)System.Math.Round((double)result, 2);

			// IsMeasured is now true, so this leads to the confirmation panel.
			EvaluateNextAction();
		}
		
		private void Measuring()
		{
			if (CanMeasure() == false)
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
			
			// A lift after the second point ends the measurement even when that frame's raycast
			// would miss. The phase check below then returns, because Ended is neither Began nor
			// Moved.
			if (touch.phase == TouchPhase.Ended && _measuringStep >= MeasuringStepsCount)
			{
				EndMeasuring();
			}

			if (touch.phase is not (TouchPhase.Began or TouchPhase.Moved))
			{
				return;
			}
			
			Ray ray = Camera.main.ScreenPointToRay(touch.position + _measuringScreenPointOffset);
			
			// Rays are limited to 1000 units; a miss asks the user to scan more instead of placing
			// a point.
			if (Physics.Raycast(ray, out var hit, 1000))
			{
				if (!_measuringTypeChosen)
				{
					// The first hit locks in the chosen type and creates the points and line tools
					// in the matching colours, before any tap is counted.
					HideMeasuringTypeDropdown();
				}

				if (_sm.ARManager.IsMeshVisible)
				{
					_sm.Popup_ScanRequiredMessage.ForceHide();
				}
				
				// Only the start of a touch advances the step; Moved frames drag the point for the
				// current step. A Began that misses the raycast is not counted.
				if (touch.phase == TouchPhase.Began)
				{
					_measuringStep++;
					UpdateMeasuringTapeVisibility();
				}

				if (_measuringStep == 1)
				{
					_startPos = hit.point;
				}
				else if (_measuringStep == 2)
				{
					_endPos = hit.point;
				}

				// At step 1 the end point is still hidden, so a stale _endPos from an earlier drag
				// does no visible harm.
				UpdateMeasuringTapeShape(_startPos, _endPos);
				
			}
			else
			{
				ShowAdditionalScanRequired();
			}
		}

		private bool CanMeasure()
		{
			bool result = _isMeasuring;

			if (_hasPopupVisible)
			{
				result = false;
			}
			
			return result;
		}
		
		private void UpdateMeasuringTapeShape(Vector3 startPosition, Vector3 endPosition)
		{
			// The points are moved before the line reads _endPoint's position, so the line ends
			// exactly at the end point.
			_startPoint.transform.position = startPosition;
			_endPoint.transform.position = endPosition;
			_mainMeasuringTool.LineRenderer.SetPosition(0, startPosition);
			_mainMeasuringTool.LineRenderer.SetPosition(1, _endPoint.transform.position);
			// Half the point's world scale is passed to the distance panels as an offset.
			float worldOffset = _startPoint.transform.lossyScale.x * 0.5f;
			
			if (_measuringType == MeasuringTypes.FreeStyle)
			{
				float result = GetDistance(_startPos, _endPos, MeasurementFactor);
				_mainMeasuringTool.DistancePanel.SetMeasurement(startPosition, endPosition, result);
				_mainMeasuringTool.DistancePanel.SetPoints(startPosition, endPosition, worldOffset);
			}
			else
			{
				// For projected types, the main tool draws the full start-to-end line and the
				// additional tool draws the leg from the start to the projected corner, labelled
				// with that leg's length.
				Vector3 additionalPoint = _measuringType == MeasuringTypes.Horizontal ? GetHorizontalProjectionPoint(startPosition, endPosition) : GetVerticalProjectionPoint(startPosition, endPosition);
				float additionalDistance = _measuringType == MeasuringTypes.Horizontal ? GetHorizontalDistance(startPosition, endPosition, MeasurementFactor) : GetVerticalDistance(startPosition, endPosition, MeasurementFactor);

				_additionalMeasuringTool.LineRenderer.SetPosition(0, startPosition);
				_additionalMeasuringTool.LineRenderer.SetPosition(1, additionalPoint);

				_additionalMeasuringTool.DistancePanel.SetMeasurement(startPosition, additionalPoint, additionalDistance);
				_additionalMeasuringTool.DistancePanel.SetPoints(startPosition, endPosition, worldOffset);
			}
		}

		private void UpdateMeasuringTapeVisibility()
		{
			// Null-conditional calls cover the time before CreateMeasuringPoints has run.
			_startPoint?.SetActive(_measuringStep >= 1);
			_endPoint?.SetActive(_measuringStep >= 2);

			if (_mainMeasuringTool == null)
			{
				return;
			}

			_mainMeasuringTool.LineRenderer.enabled = (_measuringStep >= 2);
			_mainMeasuringTool.DistanceGrp.gameObject.SetActive(_measuringStep >= 2);

			// FreeStyle uses only the main tool; HideMeasuringTools has already turned off the
			// additional lines.
			if (_measuringType == MeasuringTypes.FreeStyle)
			{
				return;
			}

			_additionalMeasuringTool.DistanceGrp.gameObject.SetActive(_measuringStep >= 2);
			_additionalMeasuringTool.LineRenderer.enabled = (_measuringStep >= 2);
		}

		private void HideMeasuringTape()
		{
			_startPoint?.SetActive(false);
			_endPoint?.SetActive(false);

			if (_mainMeasuringTool == null)
			{
				return;
			}

			_mainMeasuringTool.LineRenderer.enabled = false;
			_mainMeasuringTool.DistanceGrp.gameObject.SetActive(false);
			_additionalMeasuringTool.DistanceGrp.gameObject.SetActive(false);
			_additionalMeasuringTool.LineRenderer.enabled = false;
		}

		private void ShowMeasuringTypeDropdown()
		{
			// Re-offers the type choice on every new measuring attempt, including after Retry.
			_measuringTypeChosen = false;
			_sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = true;

			HideMeasuringTools();
			UpdateUI();
			
			// With no product, an index past the required list or an empty allowed list, every
			// enum value is offered and FreeStyle is set as the type.
			if (_product == null || _currentMeasurementIdx >= _product.RequiredMeasurements.Count || _product.RequiredMeasurements[_currentMeasurementIdx].AllowedOptions.Count < 1)
			{
				_allowedMeasurementOptions = System.Enum.GetValues(typeof(MeasuringTypes)).Cast<MeasuringTypes>().ToList();
				PopulateDropDown();
				_sm.CustomerViewsMeasurementAR_MeasuringDropdown.value = 0;
				_measuringType = MeasuringTypes.FreeStyle;
				return;
			}

			_allowedMeasurementOptions = _product.RequiredMeasurements[_currentMeasurementIdx].AllowedOptions;
			PopulateDropDown();
			SetDropdownDefaultValue(_product.RequiredMeasurements[_currentMeasurementIdx].DefaultOption);

			// With a single allowed option there is nothing to choose, so the dropdown is closed
			// and the points and tools are created at once.
			if (_product.RequiredMeasurements[_currentMeasurementIdx].AllowedOptions.Count < 2)
			{
				HideMeasuringTools();
				HideMeasuringTypeDropdown();
			}
		}
		
		private void PopulateDropDown()
		{
			// The regex inserts a space before each capital letter except the first, then
			// upper-cases the result, so "FreeStyle" becomes "FREE STYLE".
			List<string> formattedOptions = _allowedMeasurementOptions
				.Select(t => Regex.Replace(t.ToString(), "(?<!^)(?=[A-Z])", " ").ToUpperInvariant()).ToList();

			_sm.CustomerViewsMeasurementAR_MeasuringDropdown.ClearOptions();
			_sm.CustomerViewsMeasurementAR_MeasuringDropdown.AddOptions(formattedOptions);
		}

		private void SetDropdownDefaultValue(MeasuringTypes type)
		{
			string enumName = type.ToString();
			var options = _sm.CustomerViewsMeasurementAR_MeasuringDropdown.options;

			// Matches on the displayed labels rather than on indexes. When nothing matches, the
			// first allowed option is used but the dropdown value is left as it was.
			for (int i = 0; i < options.Count; i++)
			{
				if (LabelsMatch(options[i].text, enumName))
				{
					_sm.CustomerViewsMeasurementAR_MeasuringDropdown.value = i;
					_measuringType = type;
					return;
				}
			}

			Debug.Log($"Can't setup default measurement type {type}. Setup first allowed version");
			_measuringType = _allowedMeasurementOptions[0];
		}

		private bool LabelsMatch(string dropdownText, string enumName)
		{
			// Removing spaces and comparing without case undoes PopulateDropDown's formatting, so
			// "FREE STYLE" matches "FreeStyle".
			string normalizedText = dropdownText.Replace(" ", "").Trim();
			string normalizedName = enumName.Replace(" ", "").Trim();

			return string.Equals(normalizedText, normalizedName, System.StringComparison.OrdinalIgnoreCase);
		}
		
		private void HideMeasuringTypeDropdown()
		{
			_sm.CustomerViewsMeasurementAR_Canvas_MeasuringDropdown.enabled = false;
			_measuringTypeChosen = true;

			CreateMeasuringPoints();
			CreateMeasuringTools();
			UpdateUI();
		}

		private void ShowAdditionalScanRequired()
		{
			// Shows the scanned mesh for MeshShowDuration seconds; Measuring hides this popup once
			// the mesh is visible and a ray hits.
			_sm.ARManager.ShowMesh(true, MeshShowDuration);
			_sm.Popup_ScanRequiredMessage.Display(3f);
		}

		private void ShowLastMeasurementConfirmationPanel()
		{
			_hasPopupVisible = true;
			_sm.CustomerViewsMeasurementAR_Popup_Measurement.Display(false, false, "Retry", "Confirm", 
				_project.Measurements[_currentMeasurementIdx].Name, _project.Measurements[_currentMeasurementIdx].Value.ToString("F2") + " in.", 
				OnShowLastMeasurementConfirmationPanel_Retry, OnShowLastMeasurementConfirmationPanel_Confirm);

			UpdateUI();
		}

		private void OnShowLastMeasurementConfirmationPanel_Retry()
		{
			_hasPopupVisible = false;
			// Restores the value from before the last EndMeasuring, and clearing IsMeasured sends
			// EvaluateNextAction back to measuring.
			_project.Measurements[_currentMeasurementIdx].Value = _project.Measurements[_currentMeasurementIdx].LastValue;
			_project.Measurements[_currentMeasurementIdx].IsMeasured = false;

			UpdateUI();
			EvaluateNextAction();
		}
		
		private void OnShowLastMeasurementConfirmationPanel_Confirm()
		{
			_hasPopupVisible = false;
			_project.Measurements[_currentMeasurementIdx].IsMeasurementConfirmed = true;

			UpdateUI();
			HideMeasuringTape();

			// This flag, together with IsMeasurementConfirmed, makes EvaluateNextAction start the
			// photo step.
			_hasFinishedTakingMeasurements = true;
			EvaluateNextAction();
		}
		
		//HELPER METHODS
		private float GetDistance(Vector3 start, Vector3 end, float factor)
		{
			return Vector3.Distance(start, end) * factor;
		}

		private Vector3 GetVerticalProjectionPoint(Vector3 point1, Vector3 point2)
		{
			// Keeps the first point's x and z and takes the second point's height, so the distance
			// from point1 is purely vertical.
			return new Vector3(point1.x, point2.y, point1.z);
		}

		private Vector3 GetHorizontalProjectionPoint(Vector3 point1, Vector3 point2)
		{
			// Keeps the first point's height and takes the second point's x and z, so the distance
			// from point1 lies in a horizontal plane.
			return new Vector3(point2.x, point1.y, point2.z);
		}
		
		private float GetVerticalDistance(Vector3 point1, Vector3 point2, float factor = 1)
		{
			Vector3 projectionPoint = GetVerticalProjectionPoint(point1, point2);
			return Vector3.Distance(point1, projectionPoint) * factor;
		}

		private float GetHorizontalDistance(Vector3 point1, Vector3 point2, float factor = 1)
		{
			Vector3 projectionPoint = GetHorizontalProjectionPoint(point1, point2);
			return Vector3.Distance(point1, projectionPoint) * factor;
		}
		
		private void CreateMeasuringPoints()
		{
			// Old points are destroyed first, so each new lock-in leaves exactly one start and one
			// end point.
			if (_startPoint)
			{
				Object.Destroy(_startPoint);
			}

			if (_endPoint)
			{
				Object.Destroy(_endPoint);
			}
			
			// Yellow points go with FreeStyle and blue with the projected types, matching the main
			// tool's colour in CreateMeasuringTools.
			GameObject prefabToUse = _measuringType == MeasuringTypes.FreeStyle ? _sm.CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Yellow : _sm.CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Blue;
			_startPoint = Object.Instantiate(prefabToUse, Vector3.zero, Quaternion.identity, _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.transform);
			_endPoint = Object.Instantiate(prefabToUse, Vector3.zero, Quaternion.identity, _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.transform);
			_startPoint.SetActive(false);
			_endPoint.SetActive(false);
		}
		
		private void CreateMeasuringTools()
		{
			// The main tool's colour matches the points, and the additional tool gets the other
			// colour. For projected types this puts the projected leg on the yellow line.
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
			// Skipped when there is no product, when the index has no required entry, or once the
			// user has dismissed the description.
			if (_product == null || _tutorialChecked || _currentMeasurementIdx >= _product.RequiredMeasurements.Count)
			{
				return false;
			}

			return true;
		}

		private void DownloadIcon(ProductMeasurement measurement)
		{
			// Both outcomes lead to InitializeView; on error the icon is left without file data.
			_sm.StartCoroutine(_sm.StorageManager.Download(measurement.Icon.GetFirebaseStoragePath(), measurement.Icon.GetLocalStoragePath(), measurement.Icon.FileDisplayName, DownloadIconSuccess, errorCallback: (error) =>
				{
					AppManager.SetLoadingScreen(false);
					InitializeView();
				}));
		}

		private void DownloadIconSuccess(string filePath)
		{
			try
			{
				// A missing file or a read exception falls back to the storage manager's default
				// icon encoded as PNG. The finally block always starts the view.
				if (System.IO.File.Exists(filePath))
				{
					_product.RequiredMeasurements[_currentMeasurementIdx].Icon.File = System.IO.File.ReadAllBytes(filePath);
				}
				else
				{
					Debug.LogWarning("Avatar file not found at " + filePath);
					_product.RequiredMeasurements[_currentMeasurementIdx].Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
				}
			}
			catch (System.Exception ex)
			{
				Debug.LogError("Failed to read avatar file: " + ex.Message);
				_product.RequiredMeasurements[_currentMeasurementIdx].Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
			}
			finally
			{
				AppManager.SetLoadingScreen(false);
				InitializeView();
			}
		}
		
		private void HideMeasuringTools()
		{
			_sm.CustomerViewsMeasurementAR_LineRenderer_Yellow.enabled = false;
			_sm.CustomerViewsMeasurementAR_DistanceGrp_Yellow.gameObject.SetActive(false);
			_sm.CustomerViewsMeasurementAR_LineRenderer_Blue.enabled = false;
			_sm.CustomerViewsMeasurementAR_DistanceGrp_Blue.gameObject.SetActive(false);
			// Lines, labels and points are hidden, but the measure root itself is switched on.
			_sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.SetActive(true);
			
			_startPoint?.SetActive(false);
			_endPoint?.SetActive(false);
		}

		private void StartTakingPicture()
		{
			ShowYellowMeasurement();
			RunTakingPictureTool();
		}

		private void ShowYellowMeasurement()
		{
			_sm.CustomerViewsMeasurementAR_LineRenderer_Yellow.enabled = true;
			_sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.SetActive(true);

			// Both positions are read before the points are destroyed. The yellow line's second
			// position is the full end point for FreeStyle but the projected corner for the other
			// types.
			Vector3 startPos = _startPoint.transform.position;
			Vector3 endPos = _sm.CustomerViewsMeasurementAR_LineRenderer_Yellow.GetPosition(1);

			if (_startPoint)
			{
				Object.Destroy(_startPoint);
			}

			if (_endPoint)
			{
				Object.Destroy(_endPoint);
			}

			// Both points are rebuilt from the yellow prefab, so the photo always shows the yellow
			// segment and its points.
			_startPoint = Object.Instantiate(_sm.CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Yellow, startPos, Quaternion.identity, _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.transform);
			_endPoint = Object.Instantiate(_sm.CustomerViewsMeasurementAR_Prefab_MeasurementPoint_Yellow, endPos, Quaternion.identity, _sm.CustomerViewsMeasurementAR_GameObject_ARMeasureRoot.transform);
			_sm.CustomerViewsMeasurementAR_DistancePanel_Yellow.SetPoints(startPos, endPos, _startPoint.transform.lossyScale.x * 0.5f);
		}

		private void OnPhotoTaken(Texture2D texture)
		{
			_sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = true;
			// The photo is named after the measurement with a "_Photo" suffix and tied to the
			// current user and the project's company.
			_projectPhoto = new ProjectPhoto(_projectId, _sm.AuthManager.User.Id, _project.CompanyId, _project.Measurements[_currentMeasurementIdx].Name + "_Photo");
			
			_sm.StorageManager.StartCoroutine(_sm.StorageManager.Upload(texture.EncodeToPNG(), _projectPhoto.GetFirebaseStoragePath(), _projectPhoto.FileDisplayName, UploadPhotoTextureSuccess, UploadPhotoTextureFailure, interferingMenusToCheck: true, showLoading: true));
		}

		private void UploadPhotoTextureSuccess()
		{
			// The photo is attached to the measurement only after the upload succeeds, then the
			// whole project is saved.
			_project.Measurements[_currentMeasurementIdx].MeasurementPhoto = _projectPhoto;
			_project.AddOrUpdateDb(OnProjectUpdate, OnProjectUpdateFailed);
		}

		private void OnProjectUpdate()
		{
			AppManager.SetLoadingScreen(false);
			// With _pictureTaken set, EvaluateNextAction leaves for the project measurements
			// state.
			_pictureTaken = true;
			EvaluateNextAction();
		}

		private void OnProjectUpdateFailed(string error)
		{
			AppManager.SetLoadingScreen(false);
			CustomBack();
		}
		
		private void UploadPhotoTextureFailure(string error)
		{
			AppManager.SetLoadingScreen(false);
			CustomBack();
		}

		private void RunTakingPictureTool()
		{
			// The picture tool is given the rebuilt yellow points and reports the captured texture
			// to OnPhotoTaken.
			_sm.CustomerViewsMeasurementAR_TakePictureTool.Open(_startPoint, _endPoint, OnPhotoTaken);
			_sm.CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton.enabled = true;
		}

		private void CustomBack()
		{
			// Uses the id passed in the parameters, so it works even when loading the project
			// failed.
			_sm.ChangeState(_sm.projectMeasurementsState, false, false, _projectId);
		}
	}
}
