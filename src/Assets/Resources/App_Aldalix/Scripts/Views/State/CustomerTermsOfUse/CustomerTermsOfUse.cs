/*
 * Shows the customer terms-of-use canvas, which has a single back button. Enter wires the button,
 * shows the canvas and resets the scrollbar, and Exit unwires the button and hides the canvas.
 */
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
    /// <summary>
    /// Represents a CustomerTermsOfUse for mobile cutomer to view terms of use.
    /// </summary>
    public class CustomerTermsOfUse : State
    {
        private AppStateMachine _sm;

        public CustomerTermsOfUse(AppStateMachine stateMachine) : base ("CustomerTermsOfUse", stateMachine)
		{
            _sm = stateMachine;
        }
		public override void Enter()
		{
			base.Enter();
            // The listener is removed again in Exit, so repeated visits do not stack handlers.
            _sm.CustomerViewsTermsOfUse_Button_Back.onClick.AddListener(OnButtonBackClicked);
            _sm.CustomerViewsTermsOfUse_Canvas.enabled = true;
            // The scrollbar is reset on every entry, so an earlier scroll position is not kept.
            _sm.CustomerViewsTermsOfUse_Scrollbar.value = 1;
        }
   
        public override void Exit()
        {
            base.Exit();
            _sm.CustomerViewsTermsOfUse_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            _sm.CustomerViewsTermsOfUse_Canvas.enabled = false;
        }

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }   
    }
}
