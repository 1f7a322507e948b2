/*
 * Lets an admin choose after how many hours activity counts as late, from 12, 24, 48 or 72. Enter
 * fetches the user's company by id, checks the matching toggle and only then attaches the back,
 * save and toggle listeners. A toggle change marks the screen as edited; Back then asks whether to
 * discard or save. Save writes the checked option into ActivityLateTime, stores the company with
 * AddOrUpdateDb and returns. Exit resets the toggles and detaches the listeners.
 */
using Aldalix.FiniteStateMachine;

namespace App
{
	public class AdminLateActivitySettingsState : State
	{
		#region VARIABLES

		private AppStateMachine _sm;
		/// <summary>
		/// Cleared on each Enter and set by any toggle change; it gates the confirmation popup and
		/// the write in OnSaveClick.
		/// </summary>
		private bool _isChangeMade;

		/// <summary>
		/// Holds the company being edited; replaced after the fetch and set to null by Clear.
		/// </summary>
		Company _company = new Company();

		#endregion

		#region CONSTRUCTOR

		public AdminLateActivitySettingsState(AppStateMachine stateMachine) : base("AdminLateActivitySettingsState", stateMachine)
		{
			_sm = stateMachine;
		}

		#endregion

		#region STATE MACHINE

		public override void Enter()
		{
			base.Enter();

			_isChangeMade = false;
			_sm.AdminLateActivitySettings_Canvas.enabled = true;

			// The new Company carries only the id; the full record arrives in the success
			// callback.
			Company company = new Company(_sm.AuthManager.User.CompanyId);
			_sm.StartCoroutine(company.GetWithTask<Company>(
				(Company company) =>
				{
					// A missing company is reported and the state is left; returning early means
					// no listeners are attached.
					if (company == null)
					{
						string error = "Could not find company";
						UnityEngine.Debug.LogError(error);
						_sm.Popup_ErrorMessagePopup.Display(error);
						_sm.Back();

						return;
					}
					else
					{
						_company = company;
						// Toggles are set before their listeners are added, so loading the stored
						// value does not mark the screen as edited.
						SelectActiveToggle();
					}

					_sm.AdminLateActivitySettings_BackButton.onClick.AddListener(OnButtonBackClicked);
					_sm.AdminLateActivitySettings_SaveButton.onClick.AddListener(OnSaveClick);

					_sm.AdminLateActivitySettings_12HToggle.onValueChanged.AddListener(OnToggleSelected);
					_sm.AdminLateActivitySettings_24HToggle.onValueChanged.AddListener(OnToggleSelected);
					_sm.AdminLateActivitySettings_48HToggle.onValueChanged.AddListener(OnToggleSelected);
					_sm.AdminLateActivitySettings_72HToggle.onValueChanged.AddListener(OnToggleSelected);

					AppManager.SetLoadingScreen(false);
				},
				(string error) =>
				{
					// On a failed fetch the state simply goes back.
					_sm.Back();
				}));
		}
		public override void Exit()
		{
			base.Exit();

			// Runs after base.Exit but while the toggle listeners are still attached, restoring
			// the toggles to the value in _company.
			SelectActiveToggle();
			_sm.AdminLateActivitySettings_Canvas.enabled = false;
			_sm.AdminLateActivitySettings_BackButton.onClick.RemoveListener(OnButtonBackClicked);
			_sm.AdminLateActivitySettings_SaveButton.onClick.RemoveListener(OnSaveClick);

			_sm.AdminLateActivitySettings_12HToggle.onValueChanged.RemoveListener(OnToggleSelected);
			_sm.AdminLateActivitySettings_24HToggle.onValueChanged.RemoveListener(OnToggleSelected);
			_sm.AdminLateActivitySettings_48HToggle.onValueChanged.RemoveListener(OnToggleSelected);
			_sm.AdminLateActivitySettings_72HToggle.onValueChanged.RemoveListener(OnToggleSelected);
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

		#region EVENTS
		private void OnButtonBackClicked()
		{
			// With pending changes, the popup receives _sm.Back and OnSaveClick as its two
			// actions, so the user can discard or save before leaving.
			if (_isChangeMade == true)
			{
				_sm.Popup_ConfirmationPopup_Title.Display(
								false, false,
								"Exit without saving",
								"Save and exit",
								"Are you sure you want to leave, you'll loose all the changes you've done so far",
								_sm.Back, OnSaveClick);
			}
			else
			{
				_sm.Back();
			}
		}

		/// <summary>
		/// Any value change counts, whether the toggle turned on or off.
		/// </summary>
		private void OnToggleSelected(bool isOn)
		{
			_isChangeMade = true;
		}
		private void OnSaveClick()
		{
			// With no change the company is not written, and the screen just goes back.
			if (_isChangeMade == false)
			{
				_sm.Back();
				return;
			}

			// Independent checks, so the last toggle that is on decides. If 48H alone is on,
			// ActivityLateTime becomes Hours48; if none is on, it keeps the loaded value.
			if (_sm.AdminLateActivitySettings_12HToggle.isOn == true)
			{
				_company.ActivityLateTime = LateActivitySettings.Hours12;
			}
			if (_sm.AdminLateActivitySettings_24HToggle.isOn == true)
			{
				_company.ActivityLateTime = LateActivitySettings.Hours24;
			}
			if (_sm.AdminLateActivitySettings_48HToggle.isOn == true)
			{
				_company.ActivityLateTime = LateActivitySettings.Hours48;
			}
			if (_sm.AdminLateActivitySettings_72HToggle.isOn == true)
			{
				_company.ActivityLateTime = LateActivitySettings.Hours72;
			}

			// Back runs once the save succeeds; OnFailure handles an error.
			_company.AddOrUpdateDb(_sm.Back, OnFailure);
		}
		private void OnFailure(string error)
		{
			string errorMessage = "Could not save changes : " + error;
			UnityEngine.Debug.LogError(errorMessage);
			_sm.Popup_ErrorMessagePopup.Display(errorMessage);

			// The state is left after a failed save too, once the message has been shown.
			_sm.Back();
		}

		#endregion

		#region PRIVATE METHODS
		private void SelectActiveToggle()
		{
			// Nothing to show after Clear has set _company to null.
			if (_company == null) return;

			// A toggle is on only when ActivityLateTime equals its value, so at most one is
			// checked.
			_sm.AdminLateActivitySettings_12HToggle.isOn = _company.ActivityLateTime == LateActivitySettings.Hours12;
			_sm.AdminLateActivitySettings_24HToggle.isOn = _company.ActivityLateTime == LateActivitySettings.Hours24;
			_sm.AdminLateActivitySettings_48HToggle.isOn = _company.ActivityLateTime == LateActivitySettings.Hours48;
			_sm.AdminLateActivitySettings_72HToggle.isOn = _company.ActivityLateTime == LateActivitySettings.Hours72;
		}
		#endregion
	}
}
