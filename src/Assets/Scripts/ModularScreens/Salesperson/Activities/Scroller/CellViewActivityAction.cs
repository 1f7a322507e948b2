/*
 * Fills a scroller cell for an activity with an action button once the base class has loaded the
 * activity's customer, showing the activity name, its scheduled time and a button label chosen by
 * activity type. Completed activities get struck-through text, a disabled button and a hidden late
 * panel. Open activities show plain text, and the late panel appears when the activity is late.
 * Button clicks go to the callback passed with SetData.
 */
using System;
using System.Globalization;

using EnhancedUI.EnhancedScroller;

using UnityEngine;
using UnityEngine.UI;

namespace SalespersonActivityListScroller
{
	public class CellViewActivityAction : CellViewActivity
	{
		public TMPro.TMP_Text     TaskDescriptionLabel;
		public TMPro.TMP_Text     TimeLabel;
		public Button             ActionButton;
		public TMPro.TMP_Text     ActionButtonLabel;
		public GameObject         LatePanel;

		/// <summary>
		/// Set by the two-argument SetData and called with this cell on each click, so that SetData
		/// must run before the button can be pressed.
		/// </summary>
		private Action<CellViewActivity> OnActionButtonClick;

        private const string FulfillLabel = "Fulfill";
        private const string ViewLabel    = "View";
		/// <summary>
		/// The listener is added on enable and removed on disable, so a re-enabled cell never holds
		/// duplicate handlers.
		/// </summary>
		private void OnEnable ()
		{
			ActionButton.onClick.AddListener (OnMainButtonClick);
		}

		private void OnDisable ()
		{
			ActionButton.onClick.RemoveListener (OnMainButtonClick);
		}

		public void SetData (Data data, Action<CellViewActivity> onMainButtonClick)
		{
			SetData (data);
			OnActionButtonClick = onMainButtonClick;
		}

		private void OnMainButtonClick ()
		{
			OnActionButtonClick (this);
		}

		public override void WillRecycle ()
		{
			base.WillRecycle ();
		}

		protected override void OnGetCustomerSuccess (App.User customer)
		{
			base.OnGetCustomerSuccess (customer);

			var dateTime = GetDateTime ();
			// DOCUMENT_SIGN activities get "View"; every other type gets "Fulfill".
			var buttonLabel = (data.Activity.Type == App.ActivityTypes.DOCUMENT_SIGN) ? ViewLabel : FulfillLabel;

			if (data.Activity.IsCompleted)
			{
				LatePanel.SetActive (false);

				// A completed activity can't be acted on again from this cell.
				ActionButton.interactable = false;

                TaskDescriptionLabel.text      = GetStrikethrough (data.Activity.Name);
                TimeLabel.text                 = GetStrikethrough (dateTime);
                ActionButtonLabel.text = GetStrikethrough (buttonLabel);
            }
            else
            {
                LatePanel.SetActive (data.Activity.IsLate ());

                ActionButton.interactable = true;
                TaskDescriptionLabel.text = data.Activity.Name;
                TimeLabel.text = dateTime;
                ActionButtonLabel.text = buttonLabel;
            }

			//strikethrough doesnt work if string starts with tag. so we remove it 

			TaskDescriptionLabel.text = TaskDescriptionLabel.text.Replace(" made", "made").Replace(" requested", "requested");
			DataLoaded ();
		}

		string GetDateTime ()
		{
			var localUser = _sm.AuthManager.User;
			// The stored time is treated as UTC, then it and the current time are both converted
			// for the signed-in user, so they are compared on the same local clock.
			var activityDateTime = App.DateTimeUtility.AsUtc(data.Activity.ScheduledDateTime);
			
			var activityDateTimeLocalized   = App.DateTimeUtility.ToLocalTime(activityDateTime, localUser);
            var currentDateTimeLocalized = App.DateTimeUtility.ToLocalTime(DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc), localUser);

			// A past activity gives a positive difference and a future one a negative difference,
			// so the date match decides. For example, now at 10:00 and the activity at 08:30 today
			// gives "08:30 AM". At 23:00 yesterday, it is within one day but on another date, so
			// the full date is shown.
			var isWithin24Hours = (currentDateTimeLocalized - activityDateTimeLocalized).TotalDays <= 1d;
            if (isWithin24Hours && currentDateTimeLocalized.Date == activityDateTimeLocalized.Date)
            {
                //same day
                return activityDateTimeLocalized.ToString("hh:mm tt", CultureInfo.InvariantCulture);
			}
			else
			{
				// Earlier or later days show the month, day and year with a 12-hour time.
				return activityDateTimeLocalized.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.InvariantCulture);
			}
		}
	}
}
