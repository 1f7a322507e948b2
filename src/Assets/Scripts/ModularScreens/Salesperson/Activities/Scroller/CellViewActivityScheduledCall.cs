/*
 * Shows one scheduled-call activity in the list. Once the base class has the customer, the cell
 * subscribes to the call record by its id. Each update stores the call, redraws the panels and
 * marks the cell loaded, while a failure shows the row as cancelled. Display switches between a
 * countdown panel and a ready-to-join panel, and the countdown's target-reached event triggers a
 * redraw. The join, reschedule and cancel handlers first check that a call has arrived. Cancelling
 * deletes the call, then the activity, and then reports the cell through the callback given to
 * SetData.
 */
using System;

using EnhancedUI.EnhancedScroller;

using UnityEngine;
using UnityEngine.UI;

using UnityEngine.Events;

namespace SalespersonActivityListScroller
{
	public class CellViewActivityScheduledCall : CellViewActivity
	{
		public GameObject      PanelComingUp;
		public GameObject      PanelReadyToJoin;
		public TMPro.TMP_Text  CustomerNameLabel;
		public TMPro.TMP_Text  DateTimeLabel;
		public TMPro.TMP_Text  CustomerNameLabel2;
		public TMPro.TMP_Text  DateTimeLabel2;
		public TMPro.TMP_Text  TimeLeftLabel;
		public Button          JoinCallButton;
		public Button          CancelCallButton;
		public Button          RescheduleCallButton;
		public App.Countdown   Countdown;

		/// <summary>
		/// Supplied by the list controller; invoked with this cell once both deletions have
		/// succeeded.
		/// </summary>
		private Action<CellViewActivity> OnCallDeleted;
		private App.Call call;
		/// <summary>
		/// Holds the subscription built from the call id, while call holds the latest record it
		/// delivered.
		/// </summary>
		private App.Call callListener;

		private void OnEnable ()
		{
			CancelCallButton.onClick.AddListener (OnCancelCallButtonClick);
			RescheduleCallButton.onClick.AddListener (OnReScheduleCallButtonClick);
			JoinCallButton.onClick.AddListener (OnJoinCallButtonClick);
			Countdown.ReachedTargetDateTime.AddListener (CountdownReachedTargetDateTime);
		}

		private void OnDisable ()
		{
			CancelCallButton.onClick.RemoveListener (OnCancelCallButtonClick);
			RescheduleCallButton.onClick.RemoveListener (OnReScheduleCallButtonClick);
			JoinCallButton.onClick.RemoveListener (OnJoinCallButtonClick);

			// Stops call updates for a cell that is no longer enabled; a new subscription is
			// created only through SetData.
			if (callListener != null)
				callListener.StopListening ();

			Countdown.ReachedTargetDateTime.RemoveListener (CountdownReachedTargetDateTime);
		}

		public void SetData (Data data, Action<CellViewActivity> onCallDeleted)
		{
			// Runs the base flow first, which stores data and may already start the call
			// subscription through the OnGetCustomerSuccess override.
			SetData (data);
			this.data     = data;
			OnCallDeleted = onCallDeleted;
		}

		protected override void OnGetCustomerSuccess (App.User customer)
		{
			base.OnGetCustomerSuccess (customer);

			// Without a call id no subscription is made and neither DataLoaded nor DataLoadedError
			// is called, so the panels keep whatever state they already had.
			if (!string.IsNullOrEmpty (data.Activity.CallId))
			{
				GetActivityCall ();
			}
		}

		private void GetActivityCall ()
		{
			// Every call here builds a fresh listener from the id; the success callback below
			// redraws the row each time it is invoked.
			callListener = new App.Call (data.Activity.CallId);
			callListener.GetAndListenForUpdates<App.Call> (
				(App.Call call) =>
				{
					//OnGetCallSuccess
					this.call = call;

					Display ();
					DataLoaded ();
				},
				(string error) => //OnGetCallFailure
				{
					// Any load failure is shown to the salesperson as a cancelled call.
					DataLoadedError ("Call cancelled");
				});
		}

		private void Display ()
		{
			if (!IsCallValid ())
				return;

			// CanJoin for the signed-in user picks the panel. Within the join panel, a completed
			// or expired call gets struck-through labels and a disabled join button.
			if (call.CanJoin (_sm.AuthManager.User))
			{
				PanelComingUp.SetActive (false);
				PanelReadyToJoin.SetActive (true);
				//if the call can be joined and its completed, disable the button
				if (data.Activity.IsCompleted || call.HasExpired(_sm.AuthManager.User))
				{
					CustomerNameLabel2.text = GetStrikethrough (customer.FullName);
					DateTimeLabel2.text     = GetStrikethrough (call.GetScheduledDateTimeFormatted (_sm.AuthManager.User));

					JoinCallButton.interactable = false;
				}
				else
				{
					CustomerNameLabel2.text = customer.FullName;
					DateTimeLabel2.text     = call.GetScheduledDateTimeFormatted (_sm.AuthManager.User);

					JoinCallButton.interactable = true;
				}
			}
			else
			{
				// Counts down to the call's CanBeginDateTime, converted to the user's local time.
				// When that moment is reached, CountdownReachedTargetDateTime runs Display again
				// to re-evaluate CanJoin.
				Countdown.ShowAndUpdateCountdown(App.DateTimeUtility.ToLocalTime(call.CanBeginDateTime, _sm.AuthManager.User));

				PanelComingUp.SetActive (true);
				PanelReadyToJoin.SetActive (false);

				// A completed call that cannot be joined locks both reschedule and cancel and
				// shows "Call completed" instead of an empty time-left text.
				if (data.Activity.IsCompleted)
				{
					RescheduleCallButton.interactable = false;
					CancelCallButton.interactable     = false;

					CustomerNameLabel.text = GetStrikethrough (customer.FullName);
					DateTimeLabel.text     = GetStrikethrough (call.GetScheduledDateTimeFormatted (_sm.AuthManager.User));
					TimeLeftLabel.text     = "Call completed";
				}
				else
				{
					RescheduleCallButton.interactable = true;
					CancelCallButton.interactable     = true;

					CustomerNameLabel.text = customer.FullName;
					DateTimeLabel.text     = call.GetScheduledDateTimeFormatted (_sm.AuthManager.User);
					TimeLeftLabel.text     = "";
				}
			}
		}

		/// <summary>
		/// Called by the list when the cell becomes hidden. Afterwards every button handler shows
		/// the not-found error until a new update arrives.
		/// </summary>
		public void Clear ()
		{
			call = null;
		}

		public void CountdownReachedTargetDateTime ()
		{
			Display ();
		}

		private void OnJoinCallButtonClick ()
		{
			// Joining first requires the device to be online, then camera and microphone
			// permission; only when both pass does JoinCall run.
			_sm.AppManager.ExecuteIfOnline (() => _sm.PermissionManager.CheckCallPermissions (JoinCall, OnPermissionsFailed));
		}

		private void JoinCall ()
		{
			if (!IsCallValid ())
				return;

			// Refuses a second call while one is in progress. On iOS it also refuses while the
			// screen is being captured, and only otherwise switches to the call state with this
			// call's id.
			if (App.CallState.IsOnCall)
			{
				string error = "Could not join to call. You are already on a call";

				_sm.Popup_ErrorMessagePopup.Display (error);
				Debug.LogError (error);
			}
			else
			{
				if (App.IOSBroadcastBridge.CheckIfScreenIsCaptured ())
					_sm.GotIt_Popup.Open ("Broadcasting detected. Can't execute action while broadcasting. Please stop it using iOS Control Center");
				else
					_sm.ChangeState (_sm.callState, call.Id, true);
			}
		}

		private void OnPermissionsFailed ()
		{
			_sm.Popup_ConfirmationPopup_PermissionRequirement.Display (false, false,
				"Cancel",
				"Settings",
				"To join the video call, MelmeBex needs access to your camera and microphone.\n\nPlease enable these permissions in your device settings to continue.",
				() => { },
				OpenSettingsClicked);
		}

		private void OpenSettingsClicked ()
		{
		}


		private void OnReScheduleCallButtonClick ()
		{
			if (!IsCallValid ())
				return;

			// Opens the schedule state with the current call object and the activity's customer
			// id.
			_sm.ChangeState (_sm.salespersonScheduleState, call, data.Activity.CustomerId);
		}

		private void OnCancelCallButtonClick ()
		{
			if (!IsCallValid ())
				return;
			
			// The confirmation shows the signed-in user's name and the activity's scheduled time,
			// passed for both datetime arguments; only the confirm action continues to deletion.
			_sm.Popup_ConfirmationPopup_TitleSubtitleDatetime.Display (
				false, false,
				"Cancel call",
				"Don't do it",
				"Are you sure that you want to cancel this call?",
				_sm.AuthManager.User.FirstName + " " + _sm.AuthManager.User.LastName,
				data.Activity.ScheduledDateTime,
				data.Activity.ScheduledDateTime,
				_sm.AuthManager.User,
				OnButtonConfirmCancelCallClicked
			);
		}

		private void OnButtonConfirmCancelCallClicked ()
		{
			// Checked again because the cell may have been hidden and cleared while the
			// confirmation popup was open.
			if (!IsCallValid ())
				return;

			//first we delete call
			call.DeleteFromDb (OnCallDeletedSuccess);
		}

		private void OnCallDeletedSuccess ()
		{
			// The activity is deleted only after the call deletion has succeeded.
			data.Activity.DeleteFromDb (OnCancelCallSuccess);
		}

		private void OnCancelCallSuccess ()
		{
			App.AppManager.SetLoadingScreen (false);

			_sm.Popup_SuccessMessagePopup.Display ("Successfully cancelled call");

			// Lets the list controller raise its call-deleted event for this cell.
			OnCallDeleted (this);
		}

		/// <summary>
		/// Guard for the button handlers. When no call is loaded it logs the error and shows a
		/// popup with the activity's call id, so each caller just returns.
		/// </summary>
		private bool IsCallValid ()
		{
			if (call == null)
			{
				string error = "Could not find the call with id:" + data.Activity.CallId;

				Debug.LogError (error);
				_sm.Popup_ErrorMessagePopup.Display (error);

				return false;
			}

			return true;
		}

		public override void WillRecycle ()
		{
			base.WillRecycle ();
		}
	}
}
