/*
 * Chat screen state that refreshes the notification badge on entering and on leaving, and holds
 * conversation details for subclasses; a serializable pair links an Agora video surface with its
 * aspect-ratio fitter.
 */
using Aldalix.FiniteStateMachine;

namespace App
{
	
	
	[System.Serializable]
	public class VideoSurfaceEntity
	{
		public Agora.Rtc.VideoSurface VideoSurface;
		public UnityEngine.UI.AspectRatioFitter AspectRatioFitter;
	}


	public class ChatState : State
	{
		/// <summary>
		/// Kept as the concrete type so state hooks can reach the messaging manager and back
		/// navigation.
		/// </summary>
		private AppStateMachine _sm;
		
		protected string SenderId;
		protected string ReceiverId;
		protected string CompanyId;
		protected string SenderFirstName;
		protected string SenderLastName;
		protected bool ShowBackButton;

		public ChatState(string name, AppStateMachine stateMachine) : base(name, stateMachine)
		{
			_sm = stateMachine;
		}

		public override void Enter()
		{
			base.Enter();
			_sm.FirebaseCloudMessagingManager.UpdateBadge();
			// Lets taps outside the Android on-screen keyboard reach the UI instead of being
			// swallowed.
			UnityEngine.TouchScreenKeyboard.Android.consumesOutsideTouches = false;
		}

		public override void Exit()
		{
			base.Exit();
			_sm.FirebaseCloudMessagingManager.UpdateBadge();
		}

		protected void OnButtonBackClicked()
		{
			_sm.Back();
		}

		public override void Display()
		{
			base.Display();
		}

		public override void Clear()
		{
		}
	}
}
