/*
 * Salesperson variant of the change-password screen, which only points the shared
 * ChangePasswordState logic at this screen's canvas, buttons, input fields, extra input helpers
 * and scrollbar. Enter binds those widgets and then hands over to the base class. The other
 * overrides forward to the base unchanged, and Validate always reports true.
 */
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
	/// <summary>
	/// Change password state.
	/// </summary>
    public class SalespersonChangePassword : ChangePasswordState
	{
        private AppStateMachine _sm; //state machine is mainly used to reference the script that stores all the screens. ie. our app state machine

        public SalespersonChangePassword(AppStateMachine stateMachine) : base("SalespersonChangePassword", stateMachine)
		{
			_sm = stateMachine;
        }

		public override void Enter()
		{
			// The widgets are assigned before base.Enter runs, so anything the base does with
			// these fields on entry sees this screen's controls rather than whatever was assigned
			// last.
			canvas = _sm.SalespersonViewsChangePassword_Canvas;
			backButton = _sm.SalespersonViewsChangePassword_Button_Back;
            mainActionButton = _sm.SalespersonViewsChangePassword_Button_SaveChanges;

			currentPasswordInputField = _sm.SalespersonViewsChangePassword_Input_CurrentPassword;
			newPasswordInputField = _sm.SalespersonViewsChangePassword_Input_NewPassword;
			confirmNewPasswordInputField = _sm.SalespersonViewsChangePassword_Input_ConfirmPassword;

			currentPasswordInputFieldExtra = _sm.SalespersonViewsChangePassword_InputFieldExtra_CurrentPassword;
			newPasswordInputFieldExtra = _sm.SalespersonViewsChangePassword_InputFieldExtra_NewPassword;
			confirmNewPasswordInputFieldExtra = _sm.SalespersonViewsChangePassword_InputFieldExtra_ConfirmPassword;

			Scrollbar = _sm.SalespersonViewsChangePassword_Scrollbar;

			base.Enter();
		}

		public override void UpdateLogic()
		{
			base.UpdateLogic();
		}

		public override void Exit()
		{
			base.Exit();
		}

		public override bool Validate()
		{
			return true;
		}

		public override void Display()
		{
			base.Display();
		}

		public override void Clear()
		{
			base.Clear();
		}
    }
}
