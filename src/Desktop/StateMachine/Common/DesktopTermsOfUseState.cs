/*
 * Shows the full-screen terms-of-use canvas with the side menu hidden. It borrows the state
 * machine's shared main back button, activating it on Enter and deactivating it on Exit.
 */
using UnityEngine.UI;
using UnityEngine;
using Aldalix.FiniteStateMachine;
using static UnityEngine.UI.Button;

namespace Desktop
{
    public class DesktopTermsOfUseState : State
    {
        private DesktopStateMachine _sm;

        public DesktopTermsOfUseState(DesktopStateMachine stateMachine) : base("DesktopTermsOfUseState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            _sm.SalespersonViewsTermsOfUse_Canvas.enabled = true;
            _sm.SideMenu.ShowMenu(false);
            _sm.MainBackButton.gameObject.SetActive(true);
            // The main back button is shared with other states, so this listener must be removed
            // in Exit or it would keep calling Back after this state is left.
            _sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        public override void Exit()
        {
            base.Exit();
            _sm.SalespersonViewsTermsOfUse_Canvas.enabled = false;
            _sm.MainBackButton.gameObject.SetActive(false);
            _sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);
        }
    }
}
