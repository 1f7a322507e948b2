/*
 * Reuses CustomerSettingsState for the salesperson views by overriding the canvas, buttons and
 * scrollbar it works on with the salesperson widgets from AppStateMachine. Each click handler is
 * redirected to a salesperson state. An extra Integrations button is wired after the base Enter
 * and unwired after the base Exit.
 */
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class SalespersonUserSettingsState : CustomerSettingsState
    {
        private AppStateMachine _sm;
        protected override Canvas SettingsCanvas => _sm.SalespersonViewsSettings_Canvas;
        protected override Button Button_ProfileInformation => _sm.SalespersonViewsSettings_Button_ProfileInformation;
        /// <summary>
        /// The base class's Permissions button is bound to the call-recording button here.
        /// </summary>
        protected override Button Button_Permissions => _sm.SalespersonViewsSettings_Button_CallRecording;
        protected override Button Button_Notification => _sm.SalespersonViewsSettings_Button_Notification;
        protected override Button Button_TermsOfUse => _sm.SalespersonViewsSettings_Button_TermsOfUse;
        protected override Button Button_PrivacyPolicy => _sm.SalespersonViewsSettings_Button_PrivacyPolicy;
        protected override Button Button_Logout => _sm.SalespersonViewsSettings_Button_Logout;
        /// <summary>
        /// Declared virtual rather than override, so this property is new at this level and
        /// subclasses can supply a different Integrations button.
        /// </summary>
        protected virtual Button Button_Integrations => _sm.SalespersonViewsSettings_Button_Integrations;
        protected override Button Button_Back => _sm.SalespersonViewsSettings_Button_Back;
        protected override Scrollbar Scrollbar => _sm.SalespersonViewsSettings_Scrollbar;

        /// <summary>
        /// The name parameter lets subclasses register under their own state name.
        /// </summary>
        public SalespersonUserSettingsState(AppStateMachine stateMachine, string name = "SalespersonUserSettingsState") : base(stateMachine, name)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            // This listener is removed in Exit, so repeated visits do not stack click handlers.
            Button_Integrations.onClick.AddListener(OnIntegrationsClick);
        }

        public override void Exit()
        {
            base.Exit();
            Button_Integrations.onClick.RemoveListener(OnIntegrationsClick);
        }

        protected virtual void OnIntegrationsClick()
        {
            _sm.ChangeState(_sm.salespersonIntegrationsState);
        }

        protected override void OnButtonBackClicked()
        {
            // Back returns through the state machine's history instead of jumping to a fixed
            // state.
            _sm.Back();
        }

        protected override void OnProfileInformationClick()
        {
            // previousState is set before ChangeState, so the value is already in place when the
            // profile state is entered.
            _sm.salespersonProfileInformation.previousState = _sm.salespersonUserSettingsState;
            _sm.ChangeState(_sm.salespersonProfileInformation);
        }

        protected override void OnNotificationInformationClick()
        {
            _sm.ChangeState(_sm.salespersonNotificationsState);
        }

        protected override void OnTermsOfUseClick()
        {
            _sm.ChangeState(_sm.salespersonTermsOfUseState);
        }

        protected override void OnPrivacyPolicyClick()
        {
            _sm.ChangeState(_sm.salespersonPrivacyPolicyState);
        }
    }
}
