/*
 * A list cell for an activity that has one action button, used for quote requests and document
 * signing. SetData stores the row data through the base class and keeps the click callback, while
 * OnEnable and OnDisable attach the button listener only while the cell is active. Once the
 * customer lookup succeeds, OnGetCustomerSuccess formats the scheduled time, flattens the name to
 * one line and picks the button label. It then shows the row either struck through and disabled
 * when the activity is completed, or live with the late marker, and finally calls DataLoaded.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using App;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Desktop
{
	public class CellViewActivityActionDesktop : CellViewActivityDesktop
	{
		public TMP_Text TaskDescriptionLabel;

		public TMP_Text TimeLabel;

		public Button ActionButton;

		public TMP_Text ActionButtonLabel;

		public GameObject LatePanel;

		private System.Action<CellViewActivityDesktop> OnActionButtonClick;

		private const string FulfillLabel = "Fulfill";

		private const string ViewLabel = "View";

		private void OnEnable()
		{
			ActionButton.onClick.AddListener(OnMainButtonClick);
		}

		private void OnDisable()
		{
			ActionButton.onClick.RemoveListener(OnMainButtonClick);
		}

		public void SetData(DataActivityDesktop data, System.Action<CellViewActivityDesktop> onMainButtonClick)
		{
			SetData(data);
			// The callback receives this cell, so the handler reads the activity from the cell's
			// data rather than from a captured value.
			OnActionButtonClick = onMainButtonClick;
		}

		private void OnMainButtonClick()
		{
			OnActionButtonClick(this);
		}

		protected override void OnGetCustomerSuccess(User customer)
		{
			base.OnGetCustomerSuccess(customer);
			string timeToDoTask;
			// A time only is shown when the scheduled moment is at most one day in the past and
			// falls on today's local date. For example, scheduled today at 09:00 and viewed at
			// 14:30 gives "09:00 AM". Scheduled for tomorrow, the difference is negative and so at
			// most one day, but the date differs, so the full "MM/dd/yyyy hh:mm tt" form is used.
			if (DateTimeUtility.ToUniversalTime(System.DateTime.Now, _sm.AuthManager.User).Subtract(DateTimeUtility.ToUniversalTime(data.Activity.ScheduledDateTime, _sm.AuthManager.User)).TotalDays <= 1.0 && System.DateTime.Now.Date == DateTimeUtility.ToLocalTime(data.Activity.ScheduledDateTime, _sm.AuthManager.User).Date)
			{
				timeToDoTask = DateTimeUtility.ToLocalTime(data.Activity.ScheduledDateTime, _sm.AuthManager.User).ToString("hh:mm tt", CultureInfo.InvariantCulture);
			}
			else
			{
				timeToDoTask = DateTimeUtility.ToLocalTime(data.Activity.ScheduledDateTime, _sm.AuthManager.User).ToString("MM/dd/yyyy hh:mm tt", CultureInfo.InvariantCulture);
			}
			// CRLF, a lone CR or a lone LF each become one space, so "Call\r\nback" shows as "Call
			// back".
			string taskDescriptionText = Regex.Replace(data.Activity.Name, "\\r\\n?|\\n", " ");

			string mainBtnLabel;
			// Only DOCUMENT_SIGN gets "View"; QUOTE_REQUEST and every other type get "Fulfill".
			switch (data.Activity.Type)
			{
				case ActivityTypes.QUOTE_REQUEST:
					mainBtnLabel = FulfillLabel;
					break;

				case ActivityTypes.DOCUMENT_SIGN:
					mainBtnLabel = ViewLabel;
					break;

				default:
					mainBtnLabel = FulfillLabel;
					break;
			}

			if (data.Activity.IsCompleted)
			{
				LatePanel.SetActive(false);
				ActionButton.interactable = false;
				TaskDescriptionLabel.text = GetStrikethrough(taskDescriptionText);
				TimeLabel.text = GetStrikethrough(timeToDoTask);
				ActionButtonLabel.text = GetStrikethrough(mainBtnLabel);
			}
			else
			{
				ActionButton.interactable = true;
				TaskDescriptionLabel.text = taskDescriptionText;
				TimeLabel.text = timeToDoTask;
				ActionButtonLabel.text = mainBtnLabel;
				LatePanel.SetActive(data.Activity.IsLate());
			}
			DataLoaded();
		}
	}
}
