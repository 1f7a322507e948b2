/*
 * Collects an email address, caching each edit of the input field in a private field. On Proceed
 * it checks the address with EmailUtility before passing it as the argument of the change to the
 * second login step. Back returns to the previous state.
 */
using UnityEngine;
using Aldalix.FiniteStateMachine;

namespace App
{
	public class LoginStep1State : State
	{
		protected AppStateMachine _sm = null;

		/// <summary>
		/// Kept in step with the input field by OnEmailInputFieldValueChanged and reset by Clear;
		/// Proceed reads this value rather than the field text.
		/// </summary>
		private string email = "";

		public LoginStep1State(AppStateMachine stateMachine) : base("LoginStep1State", stateMachine)
		{
			_sm = stateMachine;
		}

		public override void Enter()
		{
			base.Enter();
			_sm.loginStep1_Canvas.enabled = true;
			_sm.loginStep1_Button_Proceed.onClick.AddListener(OnButtonProceedClicked);
			_sm.loginStep1_Button_Back.onClick.AddListener(OnButtonBackClicked);
			_sm.loginStep1_InputField_Email.onValueChanged.AddListener(OnEmailInputFieldValueChanged);
			
			_sm.loginStep1_InputField_Email.text = "";
		}

		public override void UpdateLogic()
		{
			base.UpdateLogic();
		}

		public override void Exit()
		{
			base.Exit();
			_sm.loginStep1_Canvas.enabled = false;
			_sm.loginStep1_Button_Proceed.onClick.RemoveListener(OnButtonProceedClicked);
			_sm.loginStep1_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
			_sm.loginStep1_InputField_Email.onValueChanged.RemoveListener(OnEmailInputFieldValueChanged);
		}

		public override bool Validate()
		{
			bool isValid = true;

			return isValid;
		}

		public override void Display()
		{
			base.Display();
		}

		public override void Clear()
		{
			base.Clear();
			email = "";
		}

		private void OnEmailInputFieldValueChanged(string value)
		{
			email = value;
		}

		private void OnButtonProceedClicked()
		{
			// An invalid address is logged as an error and shown in the error popup, and the
			// transition does not happen.
			if (!EmailUtility.IsEmailValid(email))
			{
				var error = "Email entered is invalid";
				Debug.LogError(error);
				_sm.Popup_ErrorMessagePopup.Display(error);
				return;
			}

			_sm.ChangeState(_sm.loginStep2State, email);
		}

		private void OnButtonBackClicked()
		{
			_sm.Back();
		}
	}
}
