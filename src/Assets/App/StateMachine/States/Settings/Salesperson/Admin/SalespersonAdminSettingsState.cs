/*
 * Admin version of the salesperson settings screen. It derives from SalespersonUserSettingsState
 * and overrides its widget properties so they return the admin canvas's objects from the state
 * machine. It adds one admin-only button, which opens the admins panel; Enter wires that button
 * after the base wiring, and Exit removes it. It also changes Back to a plain return and makes the
 * profile screen come back here.
 */
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class SalespersonAdminSettingsState : SalespersonUserSettingsState
    {
		#region VARIABLES

		/// <summary>
		/// Set in the constructor and used by the property getters and handlers below.
		/// </summary>
		private AppStateMachine _sm;

		#endregion

		#region ABSTRACT

		/// <summary>
		/// Each getter reads the widget from _sm on every access and stores nothing.
		/// </summary>
		protected override Canvas SettingsCanvas
        {
            get { return _sm.SalespersonViewsAdminSettings_Canvas; }
        }
        protected override Button Button_ProfileInformation
        {
            get { return _sm.SalespersonViewsAdminSettings_Button_ProfileInformation; }
        }
        /// <summary>
        /// The permissions slot is served by the admin canvas's call recording button.
        /// </summary>
        protected override Button Button_Permissions
        {
            get { return _sm.SalespersonViewsAdminSettings_Button_CallRecording; }
        }
        protected override Button Button_Notification
        {
            get { return _sm.SalespersonViewsAdminSettings_Button_Notification; }
        }
        protected override Button Button_TermsOfUse
        {
            get { return _sm.SalespersonViewsAdminSettings_Button_TermsOfUse; }
        }
        protected override Button Button_PrivacyPolicy
        {
            get { return _sm.SalespersonViewsAdminSettings_Button_PrivacyPolicy; }
        }
        protected override Button Button_Logout
        {
            get { return _sm.SalespersonViewsAdminSettings_Button_Logout; }
        }
        protected override Button Button_Integrations
        {
            get { return _sm.SalespersonViewsAdminSettings_Button_Integrations; }
        }
        protected override Button Button_Back
        {
            get { return _sm.SalespersonViewsAdminSettings_Button_Back; }
        }
        protected override Scrollbar Scrollbar
        {
            get { return _sm.SalespersonViewsAdminSettings_Scrollbar; }
        }

		#endregion

		#region CONSTRUCTOR

		/// <summary>
		/// The name has a default, so callers may pass another name, which is handed to the base
		/// constructor.
		/// </summary>
		public SalespersonAdminSettingsState(AppStateMachine stateMachine, string name = "SalespersonAdminSettingsState") : base(stateMachine, name)
        {
            _sm = stateMachine;
        }

		#endregion

		#region STATE MACHINE

		public override void Enter()
        {
            base.Enter();

			// Added after base.Enter, so the shared buttons are wired first and this button is
			// extra.
			_sm.SalespersonViewsAdminSettings_Button_AdminsPanel.onClick.AddListener(OnAdminsPanelClick);
		}
		public override void Exit()
        {
            base.Exit();

			_sm.SalespersonViewsAdminSettings_Button_AdminsPanel.onClick.RemoveListener(OnAdminsPanelClick);
		}

		#endregion

		#region EVENTS

		private void OnAdminsPanelClick()
		{
			_sm.ChangeState(_sm.adminsPanelState);
		}

		/// <summary>
		/// Goes back without any check.
		/// </summary>
		protected override void OnButtonBackClicked()
		{
			_sm.Back();
		}
		protected override void OnProfileInformationClick()
		{
			// Records this admin settings state as the profile screen's previous state before
			// switching to it.
			_sm.salespersonProfileInformation.previousState = _sm.salespersonAdminSettingsState;
			_sm.ChangeState(_sm.salespersonProfileInformation);
		}

		#endregion
	}
}
