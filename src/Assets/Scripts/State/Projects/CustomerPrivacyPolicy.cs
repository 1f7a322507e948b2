/*
 * Shows the customer privacy policy screen while active: Enter hooks the back button, enables the
 * canvas and resets the scrollbar, and Exit unhooks and hides it; back returns to the previous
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

public class CustomerPrivacyPolicy : State
{
    private App.AppStateMachine _sm;

    public CustomerPrivacyPolicy(App.AppStateMachine stateMachine) : base("CustomerPrivacyPolicy", stateMachine)
    {
        _sm = stateMachine;
    }

    public override void Enter()
    {
        base.Enter();

        _sm.CustomerViewsPrivacyPolicy_Button_Back.onClick.AddListener(OnButtonBackClicked);
        _sm.CustomerViewsPrivacyPolicy_Canvas.enabled = true;
        // Set to 1, one end of its range, on every entry so the text doesn't open where the last
        // visit left it.
        _sm.CustomerViewsPrivacyPolicy_Scrollbar.value = 1;
    }

    public override void UpdateLogic()
    {
        base.UpdateLogic();
    }

    public override void Exit()
    {
        base.Exit();

        _sm.CustomerViewsPrivacyPolicy_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
        _sm.CustomerViewsPrivacyPolicy_Canvas.enabled = false;
    }

    void OnButtonBackClicked()
    {
        _sm.Back();
    }
}
