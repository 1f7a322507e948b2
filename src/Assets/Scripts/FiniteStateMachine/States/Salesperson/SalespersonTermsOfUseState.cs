/*
 * Shows the terms of use screen with a back button. Enter enables the canvas, adds the listener
 * and resets the scrollbar; Exit reverses the canvas and listener.
 */
using UnityEngine;
using UnityEngine.UI;
using Aldalix.FiniteStateMachine;
using App;

public class SalespersonTermsOfUseState : SalespersonMainState
{
    private AppStateMachine _sm;

    public SalespersonTermsOfUseState(AppStateMachine stateMachine) : base("SalespersonTermsOfUseState", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _sm.SalespersonViewsTermsOfUse_Canvas.enabled = true;
        _sm.SalespersonViewsTermsOfUse_Button_Back.onClick.AddListener(OnButtonBackClicked);
        // Sets the scrollbar back to 1 on every entry, so the position from an earlier visit is
        // not kept.
        _sm.SalespersonViewsTermsOfUse_Scrollbar.value = 1f;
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

        _sm.SalespersonViewsTermsOfUse_Canvas.enabled = false;
        _sm.SalespersonViewsTermsOfUse_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
    }

}
