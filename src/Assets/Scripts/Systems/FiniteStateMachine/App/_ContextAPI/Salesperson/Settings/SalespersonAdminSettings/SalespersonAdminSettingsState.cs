/*
 * Reuses the salesperson user settings logic for the admin settings screen by overriding every
 * widget property to return the admin view's canvas, buttons and scrollbar. On top of that it
 * wires one extra button, the admins panel, in Enter and removes it in Exit, after the base calls.
 * Profile information also records this state as its previousState before switching, while the
 * other handlers only defer to the base.
 */
using App;
using UnityEngine;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;

public class SalespersonAdminSettingsState : SalespersonUserSettingsState
{
    /// <summary>
    /// Own reference to the machine, set in the constructor and used for the admin-only button and
    /// states.
    /// </summary>
    private AppStateMachine _sm;

    protected override Canvas SettingsCanvas =>
        _sm.SalespersonViewsAdminSettings_Canvas;

    protected override Button Button_ProfileInformation =>
        _sm.SalespersonViewsAdminSettings_Button_ProfileInformation;

    protected override Button Button_Permissions =>
        _sm.SalespersonViewsAdminSettings_Button_CallRecording;

    protected override Button Button_Notification =>
        _sm.SalespersonViewsAdminSettings_Button_Notification;

    protected override Button Button_TermsOfUse =>
        _sm.SalespersonViewsAdminSettings_Button_TermsOfUse;

    protected override Button Button_PrivacyPolicy =>
        _sm.SalespersonViewsAdminSettings_Button_PrivacyPolicy;

    protected override Button Button_Logout =>
        _sm.SalespersonViewsAdminSettings_Button_Logout;

    protected override Button Button_Integrations =>
        _sm.SalespersonViewsAdminSettings_Button_Integrations;

    protected override Button Button_Back =>
        _sm.SalespersonViewsAdminSettings_Button_Back;

    protected override Scrollbar Scrollbar =>
        _sm.SalespersonViewsAdminSettings_Scrollbar;

    public SalespersonAdminSettingsState(
        AppStateMachine stateMachine,
        string name = "SalespersonAdminSettingsState")
        : base(stateMachine, name)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        // Added after base.Enter and removed in Exit, so each visit attaches exactly one listener
        // and clicks don't fire twice after re-entry.
        _sm.SalespersonViewsAdminSettings_Button_AdminsPanel
            .onClick.AddListener(OnAdminsPanelClick);
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.SalespersonViewsAdminSettings_Button_AdminsPanel
            .onClick.RemoveListener(OnAdminsPanelClick);
    }

    private void OnAdminsPanelClick()
    {
        _sm.ChangeState(_sm.adminsPanelState);
    }

    protected override void OnButtonBackClicked()
    {
        _sm.Back();
    }

    protected override void OnProfileInformationClick()
    {
        // Set before ChangeState so the profile state already holds this admin state as
        // previousState when it is entered.
        _sm.salespersonProfileInformation.previousState = _sm.salespersonAdminSettingsState;
        
        _sm.ChangeState(_sm.salespersonProfileInformation);
    }

    protected override void OnNotificationInformationClick()
    {
        base.OnNotificationInformationClick();
    }

    protected override void OnTermsOfUseClick()
    {
        base.OnTermsOfUseClick();
    }

    protected override void OnPrivacyPolicyClick()
    {
        base.OnPrivacyPolicyClick();
    }

    protected override void OnIntegrationsClick()
    {
        base.OnIntegrationsClick();
    }
}
