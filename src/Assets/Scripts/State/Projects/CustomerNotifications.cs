/*
 * Shows the customer notifications screen while this state is active: Enter hooks the back button
 * and enables its canvas, Exit undoes both, and a back click returns the machine to the previous
 * state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using Aldalix;
using EnhancedUI.EnhancedScroller;
using DG.Tweening;
using Aldalix.FiniteStateMachine;

public class CustomerNotifications : State
{
    private App.AppStateMachine _sm;

    public CustomerNotifications(App.AppStateMachine stateMachine) : base("CustomerNotifications", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _sm.CustomerViewsNotifications_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.CustomerViewsNotifications_Canvas.enabled = true;
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        // Enter adds this listener on every entry, so removing it here keeps repeat visits from
        // stacking listeners that would call Back several times per click.
        _sm.CustomerViewsNotifications_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.CustomerViewsNotifications_Canvas.enabled = false;
    }

    void OnButtonBackClicked()
    {
        _sm.Back();
    }
}
