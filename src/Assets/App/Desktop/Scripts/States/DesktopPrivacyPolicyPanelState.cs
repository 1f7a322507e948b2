/*
 * Shows the privacy policy panel next to the side menu, with its own back button that returns to
 * the previous state through sm.Back(). Exit hides the canvas and removes that listener, so
 * repeated visits don't stack handlers.
 */
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop {
    public class DesktopPrivacyPolicyPanelState : State
    {

        private DesktopStateMachine sm;

        public DesktopPrivacyPolicyPanelState(DesktopStateMachine stateMachine) : base("DesktopPrivacyPolicyPanelState", stateMachine)
        {
            sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            sm.SideMenu.ShowMenu(true);

            sm.SalespersonViewsPrivacyPolicyPanel_Canvas.enabled = true;
            sm.SalespersonViewsPrivacyPolicyPanel_BackButton.onClick.AddListener(OnButtonBackClicked);
        }

        void OnButtonBackClicked() {
            sm.Back();
        }

        public override void Exit() {
            base.Exit();
            sm.SalespersonViewsPrivacyPolicyPanel_Canvas.enabled = false;
            sm.SalespersonViewsPrivacyPolicyPanel_BackButton.onClick.RemoveListener(OnButtonBackClicked);
        }
    }
}
