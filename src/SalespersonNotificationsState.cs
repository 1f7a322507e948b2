/*
 * Shows the salesperson notifications screen while this state is active, and its back button hands
 * control to the state machine's Back.
 */
using App;

public class SalespersonNotificationsState : SalespersonMainState
{
    private AppStateMachine _sm;
    public SalespersonNotificationsState(AppStateMachine stateMachine) : base("SalespersonNotificationsState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();
        _sm.SalespersonViewsNotifications_Canvas.enabled = true;
        _sm.SalespersonViewsNotifications_Button_Back.onClick.AddListener(OnButtonBackClicked);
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
        // After base.Exit runs, the canvas is hidden and the listener added in Enter is detached,
        // so clicks after leaving this state no longer reach it.
        base.Exit();
        _sm.SalespersonViewsNotifications_Canvas.enabled = false;
        _sm.SalespersonViewsNotifications_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
    }
}
