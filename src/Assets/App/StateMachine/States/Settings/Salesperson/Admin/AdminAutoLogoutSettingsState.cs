/*
 * Lets an admin choose the company's auto-logout period from four toggles. Enter shows the canvas
 * and fetches the signed-in user's company through a coroutine. It then checks the toggle that
 * matches the stored AutoLogoutTime, and only after that attaches the button and toggle listeners.
 * Any toggle change marks the screen as edited; Save copies the checked option into the fetched
 * Company, stores it with AddOrUpdateDb and goes back. Exit restores the toggles from the company
 * and detaches every listener that Enter attached.
 */
using Aldalix.FiniteStateMachine;

namespace App
{
	public class AdminAutoLogoutSettingsState : State
	{
		#region VARIABLES

		private AppStateMachine _sm;
		/// <summary>
		/// Set by any toggle change and reset on each Enter; it decides whether Back asks for
		/// confirmation and whether Save writes anything.
		/// </summary>
		private bool _isChangeMade;
		
		/// <summary>
		/// Starts as a default Company, is replaced by the fetched one in Enter, and is set to null
		/// by Clear.
		/// </summary>
		Company _company = new Company();

		#endregion

		#region CONSTRUCTOR

		public AdminAutoLogoutSettingsState(AppStateMachine stateMachine) : base("AdminAutoLogoutSettingsState", stateMachine)
		{
			_sm = stateMachine;
		}

		#endregion

		#region STATE MACHINE

		public override void Enter()
		{
			base.Enter();

			_isChangeMade = false;
			_sm.AdminAutoLogoutSettings_Canvas.enabled = true;

			// Only the id is set here; the coroutine loads the record and hands the result to the
			// first callback.
			Company company = new Company(_sm.AuthManager.User.CompanyId);
			_sm.StartCoroutine(company.GetWithTask<Company>(
				(Company company) =>
				{
					// With no company the state is left at once, and the return skips attaching
					// listeners and hiding the loading screen.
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
						// Runs before the toggle listeners exist, so setting the toggles from the
						// stored value does not count as a user change.
						SelectActiveToggle();
					}

					_sm.AdminAutoLogoutSettings_BackButton.onClick.AddListener(OnButtonBackClicked);
					_sm.AdminAutoLogoutSettings_SaveButton.onClick.AddListener(OnSaveClick);

					_sm.AdminAutoLogoutSettings_NeverToggle.onValueChanged.AddListener(OnToggleSelected);
					_sm.AdminAutoLogoutSettings_15MinToggle.onValueChanged.AddListener(OnToggleSelected);
					_sm.AdminAutoLogoutSettings_30MinToggle.onValueChanged.AddListener(OnToggleSelected);
					_sm.AdminAutoLogoutSettings_1HToggle.onValueChanged.AddListener(OnToggleSelected);

					AppManager.SetLoadingScreen(false);
				},
				(string error) =>
				{
					// A failed fetch goes back without showing the error.
					_sm.Back();
				}));
		}
		public override void Exit()
		{
			// Puts the toggles back to the value held in _company, so an unsaved choice is not
			// shown on the next visit; listeners are still attached here, so this may set
			// _isChangeMade, which Enter clears again.
			SelectActiveToggle();

			base.Exit();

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

		#region EVENTS

		private void OnButtonBackClicked()
		{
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
		/// The isOn value is ignored, so turning a toggle off also counts as a change.
		/// </summary>
		private void OnToggleSelected(bool isOn)
		{
			_isChangeMade = true;
		}
		private void OnSaveClick()
		{
			// With nothing changed there is nothing to store, so Save behaves like Back.
			if (_isChangeMade == false)
			{
				_sm.Back();
				return;
			}

			// These are separate ifs, so the last checked toggle wins. With only 30Min on,
			// AutoLogoutTime becomes Minutes30; with none on, the loaded value is kept.
			if (_sm.AdminAutoLogoutSettings_NeverToggle.isOn == true)
			{
				_company.AutoLogoutTime = AutoLogoutSettings.Never;
			}
			if (_sm.AdminAutoLogoutSettings_15MinToggle.isOn == true)
			{
				_company.AutoLogoutTime = AutoLogoutSettings.Minutes15;
			}
			if (_sm.AdminAutoLogoutSettings_30MinToggle.isOn == true)
			{
				_company.AutoLogoutTime = AutoLogoutSettings.Minutes30;
			}
			if (_sm.AdminAutoLogoutSettings_1HToggle.isOn == true)
			{
				_company.AutoLogoutTime = AutoLogoutSettings.Hour;
			}

			// On success the state goes back; on failure OnFailure reports the error.
			_company.AddOrUpdateDb(_sm.Back, OnFailure);
		}
		private void OnFailure(string error)
		{
			string errorMessage = "Could not save changes : " + error;
			UnityEngine.Debug.LogError(errorMessage);
			_sm.Popup_ErrorMessagePopup.Display(errorMessage);

			_sm.Back();
		}

		#endregion

		#region PRIVATE METHODS
		private void SelectActiveToggle()
		{
			// Guards against Clear having set _company to null.
			if (_company == null) return;

			// Each toggle is on only when its value matches, so a stored value matching none
			// leaves all four off.
			_sm.AdminAutoLogoutSettings_NeverToggle.isOn = _company.AutoLogoutTime == AutoLogoutSettings.Never;
			_sm.AdminAutoLogoutSettings_15MinToggle.isOn = _company.AutoLogoutTime == AutoLogoutSettings.Minutes15;
			_sm.AdminAutoLogoutSettings_30MinToggle.isOn = _company.AutoLogoutTime == AutoLogoutSettings.Minutes30;
			_sm.AdminAutoLogoutSettings_1HToggle.isOn = _company.AutoLogoutTime == AutoLogoutSettings.Hour;
		}
		#endregion
	}
}
