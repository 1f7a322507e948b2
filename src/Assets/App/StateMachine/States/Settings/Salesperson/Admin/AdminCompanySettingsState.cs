/*
 * Acts as a menu for the admin company settings. Enter hides the loading screen, shows the canvas
 * and wires six buttons: one goes back, and each of the other five moves the machine to one admin
 * settings state. Exit hides the canvas and removes the same six listeners. Nothing is loaded or
 * saved here. Enter and Exit must stay matched listener for listener, or handlers would pile up on
 * repeated visits.
 */
using Aldalix.FiniteStateMachine;

namespace App
{
	public class AdminCompanySettingsState : State
	{
		#region VARIABLES

		private AppStateMachine _sm;
		private bool _isChangeMade;

		#endregion

		#region CONSTRUCTOR

		public AdminCompanySettingsState(AppStateMachine stateMachine) : base("AdminCompanySettingsState", stateMachine)
		{
			_sm = stateMachine;
		}

		#endregion

		#region STATE MACHINE

		public override void Enter()
		{
			base.Enter();

			// Nothing is fetched for this screen, so the loading screen is hidden right away.
			AppManager.SetLoadingScreen(false);

			_sm.AdminCompanySettings_Canvas.enabled = true;

			_sm.AdminCompanySettings_BackButton.onClick.AddListener(OnButtonBackClicked);
			_sm.AdminCompanySettings_HomeCTAButton.onClick.AddListener(OnHomeCTAClicked);
			_sm.AdminCompanySettings_ProjectCTAButton.onClick.AddListener(OnProjectCTAClicked);
			_sm.AdminCompanySettings_AutoLogoutButton.onClick.AddListener(OnAutoLogoutClicked);
			_sm.AdminCompanySettings_AITranscriptButton.onClick.AddListener(OnAITranscriptsClicked);
			_sm.AdminCompanySettings_LateActivityButton.onClick.AddListener(OnLateActivityClicked);
		}
		public override void Exit()
		{
			base.Exit();

			_sm.AdminCompanySettings_Canvas.enabled = false;

			_sm.AdminCompanySettings_BackButton.onClick.RemoveListener(OnButtonBackClicked);
			_sm.AdminCompanySettings_HomeCTAButton.onClick.RemoveListener(OnHomeCTAClicked);
			_sm.AdminCompanySettings_ProjectCTAButton.onClick.RemoveListener(OnProjectCTAClicked);
			_sm.AdminCompanySettings_AutoLogoutButton.onClick.RemoveListener(OnAutoLogoutClicked);
			_sm.AdminCompanySettings_AITranscriptButton.onClick.RemoveListener(OnAITranscriptsClicked);
			_sm.AdminCompanySettings_LateActivityButton.onClick.RemoveListener(OnLateActivityClicked);
		}
		/// <summary>
		/// The screen has no input to check, so it is always valid.
		/// </summary>
		public override bool Validate()
		{
			return true;
		}
		public override void Clear()
		{
			base.Clear();
		}

		#endregion

		#region EVENTS

		private void OnButtonBackClicked()
		{
			_sm.Back();
		}
		private void OnHomeCTAClicked()
		{
			_sm.ChangeState(_sm.adminCompanyHomeCTASettings);
		}
		private void OnProjectCTAClicked()
		{
			_sm.ChangeState(_sm.adminProjectOverviewCTASettings);
		}
		private void OnAutoLogoutClicked()
		{
			_sm.ChangeState(_sm.adminAutoLogoutSettingsState);
		}
		private void OnLateActivityClicked()
		{
			_sm.ChangeState(_sm.adminLateActivitySettingsState);
		}
		/// <summary>
		/// The AI transcripts button opens the call-summary company settings state.
		/// </summary>
		private void OnAITranscriptsClicked()
		{
			_sm.ChangeState(_sm.AdminCallSummaryCompanySettingsState);
		}

		#endregion
	}
}
