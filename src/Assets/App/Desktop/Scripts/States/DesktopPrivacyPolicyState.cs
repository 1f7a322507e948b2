/*
 * Full-screen privacy policy view with the side menu hidden and the shared MainBackButton shown;
 * back returns to the previous state. Because MainBackButton is shared with other states, Exit
 * removes this state's listener and hides the button again.
 */
using Aldalix.FiniteStateMachine;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop {
    public class DesktopPrivacyPolicyState : State
    {

        private DesktopStateMachine sm;

        public DesktopPrivacyPolicyState(DesktopStateMachine stateMachine) : base("DesktopPrivacyPolicyState", stateMachine)
        {
            sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();
            sm.SideMenu.ShowMenu(false);

            sm.MainBackButton.gameObject.SetActive(true);

            sm.SalespersonViewsPrivacyPolicy_Canvas.enabled = true;
            sm.MainBackButton.onClick.AddListener(OnButtonBackClicked);
        }

        void OnButtonBackClicked() {
            sm.Back();
        }

        public override void Exit() {
            base.Exit();
            sm.SalespersonViewsPrivacyPolicy_Canvas.enabled = false;
            sm.MainBackButton.gameObject.SetActive(false);
            sm.MainBackButton.onClick.RemoveListener(OnButtonBackClicked);
        }
    }
}
