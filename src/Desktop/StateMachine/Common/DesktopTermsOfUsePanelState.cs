/*
 * Shows the terms-of-use panel with the side menu visible and wires the panel's own back button to
 * return to the previous state. Exit hides the canvas and detaches the handler.
 */
using UnityEngine.UI;
using UnityEngine;
using Aldalix.FiniteStateMachine;
using static UnityEngine.UI.Button;

namespace Desktop
{
    public class DesktopTermsOfUsePanelState : State
    {
        private DesktopStateMachine _sm;

        public DesktopTermsOfUsePanelState(DesktopStateMachine stateMachine) : base("DesktopTermsOfUsePanelState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.SalespersonViewsTermsOfUsePanel_Canvas.enabled = true;
            _sm.SideMenu.ShowMenu(true);
            // Paired with the RemoveListener in Exit, because the button outlives this state and
            // would otherwise gain a second handler on the next Enter.
            _sm.SalespersonViewsTermsOfUsePanel_BackButton.onClick.AddListener(OnButtonBackClicked);
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonViewsTermsOfUsePanel_Canvas.enabled = false;
            _sm.SalespersonViewsTermsOfUsePanel_BackButton.onClick.RemoveListener(OnButtonBackClicked);
        }
    }
}
