/*
 * Shows and edits which project overview call-to-action options a company allows, kept as a
 * bit-flag integer on the company record. Enter reads an edit-mode flag from its first parameter,
 * wires the scroller and buttons, and fetches the user's company. When the company arrives, its
 * stored flags seed _selectedOption and fill the list. Scroller toggles update those flags, and in
 * edit mode Next writes them back to the company before moving to the default-CTA state.
 */
using Aldalix.FiniteStateMachine;
using Cysharp.Threading.Tasks;
using UnityEngine.Events;
using UnityEngine;
using TMPro;

namespace App
{
	public class AdminProjectOverviewCTASettingsState : State
	{
		private AppStateMachine _sm;
		private bool _editMode;
		private ProjectCTA _selectedOption;
		private Company _company = new Company();

		public AdminProjectOverviewCTASettingsState(AppStateMachine stateMachine) : base("AdminProjectOverviewCTASettingsState", stateMachine)
		{
			_sm = stateMachine;
		}
		public override void Enter()
		{
			base.Enter();
			// No parameters means view mode; a non-empty array must hold a bool at index 0 or the
			// cast throws.
			_editMode = parameters.Length != 0 ? (bool)parameters[0] : false;
			_sm.AdminCompanyProjectCTASettings_NextButtonLabel.text = _editMode ? "Next" : "Edit";
			_sm.AdminCompanyProjectCTASettings_Canvas.enabled = true;
			// The list is emptied here and refilled only in OnCompanyFound, so entries from an
			// earlier visit do not show while loading.
			_sm.AdminCompanyProjectCTASettings_Scroller.SetList(null, _editMode);
			_sm.AdminCompanyProjectCTASettings_Scroller.SetSelectDelegate(OnSelectOption);
			_sm.AdminCompanyProjectCTASettings_BackButton.onClick.AddListener(OnButtonBackClicked);
			_sm.AdminCompanyProjectCTASettings_NextButton.onClick.AddListener(OnNextButton);

			Company company = new Company(_sm.AuthManager.User.CompanyId);
			AppManager.SetLoadingScreen(true);
			_sm.StartCoroutine(company.GetWithTask<Company>(OnCompanyFound, OnCompanyFailed));
		}
		public override void Exit()
		{
			base.Exit();
			_sm.AdminCompanyProjectCTASettings_Canvas.enabled = false;
			_sm.AdminCompanyProjectCTASettings_BackButton.onClick.RemoveListener(OnButtonBackClicked);
			_sm.AdminCompanyProjectCTASettings_NextButton.onClick.RemoveListener(OnNextButton);
		}

		public override bool Validate()
		{
			return true;
		}

		public override void Clear()
		{
			base.Clear();
			_company = null;
			_selectedOption = ProjectCTA.None;
		}

		private void OnButtonBackClicked()
		{
			// Leaving edit mode puts false on the top history entry, so the state reached by Back
			// opens read-only.
			if (_editMode)
				_sm.GetHistory().Peek().parameters = new object[] { false };
			_sm.Back();
		}

		private void OnNextButton()
		{
			if (_editMode)
			{
				// The flags are checked as one integer, so zero (nothing chosen) or a negative
				// value is rejected; options 1 and 4 give 5 and pass.
				int selectedOptions = (int)_selectedOption;
				if (selectedOptions < 1)
				{
					_sm.Popup_ErrorMessagePopup.Display("Please, choose at least one option", 3f);
					return;
				}
				_company.AllowedProjectOverviewCta = selectedOptions;
				_company.AddOrUpdateDb(GoToNextState, OnFailure);
			}
			else
				_sm.ChangeState(_sm.adminProjectOverviewCTASettings, false, true, true);
		}

		private void GoToNextState()
		{
			AppManager.SetLoadingScreen(false);
			_sm.ChangeState(_sm.adminProjectOverviewDefaultCTA);
		}

		private void OnSelectOption(ProjectCTA option, bool selected)
		{
			UnityEngine.Debug.Log($"Selected option was {(int)_selectedOption} selected {selected}");
			// Sets the option bit when selected and not yet set; otherwise clears it if present.
			// From 5 (bits 1 and 4), selecting 2 gives 7, and a later toggle of 4 gives 3.
			if (selected && (_selectedOption & option) == 0)
			{
				_selectedOption = _selectedOption | option;
				UnityEngine.Debug.Log($"Selected option become {(int)_selectedOption}");
			}
			else if ((_selectedOption & option) != 0)
			{
				_selectedOption &= ~option;
				UnityEngine.Debug.Log($"Selected option become {(int)_selectedOption}");
			}
		}
		void OnCompanyFound(Company foundCompany)
		{
			AppManager.SetLoadingScreen(false);
			if (foundCompany == null)
			{
				OnCompanyFailed("Could not find company");
				return;
			}
			_company = foundCompany;
			// The saved integer becomes the starting selection, so toggles edit the stored flags
			// rather than starting from none.
			_selectedOption = (ProjectCTA)_company.AllowedProjectOverviewCta;
			_sm.AdminCompanyProjectCTASettings_Scroller.SetList(foundCompany, _editMode);
		}

		void OnCompanyFailed(string error)
		{
			UnityEngine.Debug.LogError(error);
			_sm.Popup_ErrorMessagePopup.Display(error, 3f);
			_sm.Back();
		}
		void OnFailure(string error)
		{
			string text = "Could not save changes : " + error;
			UnityEngine.Debug.LogError(text);
			_sm.Popup_ErrorMessagePopup.Display(text, 3);
			_sm.Back();
		}
	}
}
