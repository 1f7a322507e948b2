/*
 * Shows the salesperson integrations screen while this state is active. Enter and Exit switch its
 * canvas and its back-button listener on and off in matching pairs.
 */
using App;

public class SalespersonIntegrationsState : SalespersonMainState
{
    private AppStateMachine _sm;
    public SalespersonIntegrationsState(AppStateMachine stateMachine) : base("SalespersonIntegrationsState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();
        _sm.SalespersonViewsIntegrations_Canvas.enabled = true;
        // Paired with the RemoveListener in Exit. Without that, each re-entry would add another
        // listener, and one click would call Back several times.
        _sm.SalespersonViewsIntegrations_Button_Back.onClick.AddListener(OnButtonBackClicked);
    }
    private void OnButtonBackClicked()
    {        
        _sm.Back();
    }
    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }
    public override void Exit()
    {
        base.Exit();
        _sm.SalespersonViewsIntegrations_Canvas.enabled = false;
        _sm.SalespersonViewsIntegrations_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
    }
}
