/*
 * Admin setting that picks between a calls toggle and a projects toggle, tied to the company's
 * ShowCalls flag. Enter loads the company of the AuthManager user, and only once it arrives sets
 * the toggles and attaches listeners. Any toggle change marks the screen as changed. Back or save
 * then either leaves directly or writes ShowCalls from the call toggle to the database before
 * leaving. Exit stops running tasks and removes the listeners.
 */
using Aldalix;
using Aldalix.FiniteStateMachine;
using Cysharp.Threading.Tasks;
using UnityEngine.Events;
using UnityEngine;

namespace App
{
	public class AdminCompanyHomeCTASettingsState : State
	{
		private AppStateMachine _sm;
		private bool _isChangeMade;
		private Company company = new Company();
		public AdminCompanyHomeCTASettingsState(AppStateMachine stateMachine) : base("AdminCompanyHomeCTASettingsState", stateMachine)
		{
			_sm = stateMachine;
		}
		public override void Enter()
		{
			base.Enter();
			_sm.AdminCompanyHomeCTASettings_Canvas.enabled = true;
			// Reset on each entry so that edits from a previous visit do not trigger the
			// unsaved-changes prompt.
			_isChangeMade = false;

			Company requestedCompany = new Company(_sm.AuthManager.User.CompanyId);
			_sm.StartCoroutine(requestedCompany.GetWithTask<Company>(
			(Company company) =>
			{
				// A null result is treated as not found: it is logged, shown for 3 seconds, and
				// the screen is left.
				if (company == null)
				{
					string text = "Could not find company";
					UnityEngine.Debug.LogError(text);
					_sm.Popup_ErrorMessagePopup.Display(text, 3f);
					_sm.Back();
					return;
				}
				this.company = company;
				// Toggles are set before listeners are attached, so these assignments do not call
				// OnToggleSelected and _isChangeMade stays false. For example, ShowCalls true
				// turns the call toggle on and the project toggle off.
				_sm.AdminCompanyHomeCTASettings_CallToggle.isOn = company.ShowCalls;
				_sm.AdminCompanyHomeCTASettings_ProjectToggle.isOn = !company.ShowCalls;
				_sm.AdminCompanyHomeCTASettings_BackButton.onClick.AddListener(OnButtonBackClicked);
				_sm.AdminCompanyHomeCTASettings_CallToggle.onValueChanged.AddListener(OnToggleSelected);
				_sm.AdminCompanyHomeCTASettings_ProjectToggle.onValueChanged.AddListener(OnToggleSelected);
				_sm.AdminCompanyHomeCTASettings_SaveButton.onClick.AddListener(OnSaveClick);
				AppManager.SetLoadingScreen(false);
			},
			(string error) =>
			{
				// On a fetch error, running tasks are stopped before leaving the screen.
				UniTaskUtility.StopRun(_sm);
				_sm.Back();
			}));
		}

		public override void Exit()
		{
			UniTaskUtility.StopRun(_sm);
			base.Exit();
			_sm.AdminCompanyHomeCTASettings_Canvas.enabled = false;
			_sm.AdminCompanyHomeCTASettings_BackButton.onClick.RemoveListener(OnButtonBackClicked);
			_sm.AdminCompanyHomeCTASettings_CallToggle.onValueChanged.RemoveListener(OnToggleSelected);
			_sm.AdminCompanyHomeCTASettings_ProjectToggle.onValueChanged.RemoveListener(OnToggleSelected);
			_sm.AdminCompanyHomeCTASettings_SaveButton.onClick.RemoveListener(OnSaveClick);
		}

		public override bool Validate()
		{
			return true;
		}

		public override void Clear()
		{
			base.Clear();
			company = null;
		}

		private void OnButtonBackClicked()
		{
			// With unsaved changes, a popup offers leaving without saving (Back) or saving first
			// (OnSaveClick).
			if (_isChangeMade)
			{
				_sm.Popup_ConfirmationPopup_Title.Display(
					showIgnoreButton: false,
					dontAskAgain: false,
					cancelButtonText: "Exit without saving",
					confirmButtonText: "Save and exit",
					text: "Are you sure you want to leave, you'll loose all the changes you've done so far",
					onCancelPressed: _sm.Back,
					onConfirmPressed: OnSaveClick,
					showSpecialButton: true);
			}
			else
			{
				_sm.Back();
			}
		}

		/// <summary>
		/// The flag is set whatever isOn is, so toggling back to the loaded value still counts as a
		/// change.
		/// </summary>
		private void OnToggleSelected(bool isOn)
		{
			_isChangeMade = true;
		}

		private void OnSaveClick()
		{
			if (!_isChangeMade)
			{
				_sm.Back();
				return;
			}
			// Only the call toggle is read; the project toggle's state is not stored separately.
			company.ShowCalls = _sm.AdminCompanyHomeCTASettings_CallToggle.isOn;
			// Success goes back. Failure is routed to OnFailure, which shows the error and also
			// leaves the screen.
			company.AddOrUpdateDb(_sm.Back, OnFailure);
		}
		private void OnFailure(string error)
		{
			string text = "Could not save changes : " + error;
			UnityEngine.Debug.LogError(text);
			_sm.Popup_ErrorMessagePopup.Display(text, 3);
			_sm.Back();
		}
	}
}
