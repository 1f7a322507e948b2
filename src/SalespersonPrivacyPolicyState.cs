/*
 * Shows the salesperson privacy policy screen while this state is active. Enter also resets its
 * scrollbar each time, and Exit hides the canvas and drops the back-button listener.
 */
using App;

public class SalespersonPrivacyPolicyState : SalespersonMainState
{
    private AppStateMachine _sm;
    public SalespersonPrivacyPolicyState(AppStateMachine stateMachine) : base("SalespersonPrivacyPolicyState", stateMachine)
    {
        _sm = stateMachine;
    }
    public override void Enter()
    {
        base.Enter();
        _sm.SalespersonViewsPrivacyPolicy_Canvas.enabled = true;

        _sm.SalespersonViewsPrivacyPolicy_Button_Back.onClick.AddListener(OnButtonBackClicked);
        // Set on every entry, so the scroll position from an earlier visit is not carried over.
        _sm.SalespersonViewsPrivacyPolicy_Scrollbar.value = 1;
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
        _sm.SalespersonViewsPrivacyPolicy_Canvas.enabled = false;
        _sm.SalespersonViewsPrivacyPolicy_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
    }
}
