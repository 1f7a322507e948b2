/*
 * Runs a desktop screen where the user picks a new time zone from IANA names and saves it. Enter
 * wires up the canvas and buttons taken from the state machine, builds the list of zones sorted by
 * base UTC offset, and hands it to a scroll controller whose selection callback records the chosen
 * name. Saving converts the active schedule and each other available schedule from the user's
 * current zone to the new one, then sends the change to the database. On failure the conversion is
 * reversed; on success the new id is stored and the screen goes back.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using App;
using Aldalix.FiniteStateMachine;
using UnityEngine.UI;
using System.Linq;

namespace Desktop
{
	public class DesktopChangeTimezone : State
	{
		private DesktopStateMachine _sm;
		/// <summary>
		/// IANA name last picked in the list; empty means nothing was chosen, so saving just goes
		/// back.
		/// </summary>
		private string selectedTimeZone = string.Empty;
		private TimeZoneInfo newTimezone;
		private string newTimezoneIANA;
        private Canvas changeTimezone_Canvas;
		private Button changeTimezone_Button_Back;
		private Button changeTimezone_Button_SaveChanges;
        //AVAILABLE TIMEZONES
		private List<TimeZoneInfo> availableTimezones = new List<TimeZoneInfo>();
		/// <summary>
		/// Keyed by IANA name; both the scroll list and the lookup on save read from it.
		/// </summary>
		private Dictionary<string, TimeZoneInfo> availableTimezonesIANA = new Dictionary<string, TimeZoneInfo>();
		public DesktopChangeTimezone(DesktopStateMachine stateMachine) : base("DesktopChangeTimezone", stateMachine)
		{
			_sm = stateMachine;
		}

		public override void Enter()
		{
			base.Enter();
			changeTimezone_Canvas = _sm.SalespersonViewsChangeTimezone_Canvas;
			changeTimezone_Button_Back = _sm.SalespersonViewsChangeTimezone_Button_Back;
			changeTimezone_Button_SaveChanges = _sm.SalespersonViewsChangeTimezone_Button_SaveChanges;
			changeTimezone_Canvas.enabled = true;
			changeTimezone_Button_Back.onClick.AddListener(OnButtonBackClicked);
			changeTimezone_Button_SaveChanges.onClick.AddListener(OnSaveChangesClicked);
			// Clearing both collections keeps Add from throwing on duplicate keys when the state
			// is entered again.
			availableTimezonesIANA.Clear();
			availableTimezones.Clear();

			foreach (var tzName in TimeZoneConverter.TZConvert.KnownIanaTimeZoneNames.ToList())
			{
				TimeZoneInfo tzInfo = null;
				// Names the converter cannot map to a TimeZoneInfo are skipped, so the lists may
				// hold fewer entries than the known names.
				if (TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(tzName, out tzInfo))
				{
					availableTimezones.Add(tzInfo);
					availableTimezonesIANA.Add(tzName, tzInfo);
				}
			}
			availableTimezones.Sort((x, y) => x.BaseUtcOffset.CompareTo(y.BaseUtcOffset));
			// OrderBy sorts the entries by base offset, so a zone at -05:00 comes before one at
			// +01:00; the rebuilt dictionary then feeds SetList below.
			availableTimezonesIANA = availableTimezonesIANA.OrderBy(x => x.Value.BaseUtcOffset).ToDictionary(i => i.Key, i => i.Value);
			_sm.SalespersonViewsChangeTimezone_ScrollController.SetDelegates(OnTimeZoneSelect);
			_sm.SalespersonViewsChangeTimezone_ScrollController.SetList(availableTimezonesIANA.ToList());
		}

		public override void Exit()
		{
			base.Exit();
            changeTimezone_Canvas.enabled = false;
            // Removing the listeners stops a later Enter from stacking a second handler on the
            // same buttons.
            changeTimezone_Button_Back.onClick.RemoveListener(OnButtonBackClicked);
            changeTimezone_Button_SaveChanges.onClick.RemoveListener(OnSaveChangesClicked);
		}

        public override bool Validate()
        {
            return true;
        }

		public override void Clear()
		{
			base.Clear();
			// Only the resolved zone is reset; the selected name and the IANA id keep their
			// values.
			newTimezone = null;
		}

		private void OnButtonBackClicked()
		{
			_sm.Back();
		}

		private void OnTimeZoneSelect(string timeZone)
		{
			selectedTimeZone = timeZone;
			_sm.SalespersonViewsChangeTimezone_ScrollController.HandleSelection(timeZone);
		}

		protected virtual void OnSaveChangesClicked()
		{
			if (string.IsNullOrWhiteSpace(selectedTimeZone))
			{
				AppManager.SetLoadingScreen(false, null, 0f);
				_sm.Back();
				return;
			}

			try
			{
				newTimezoneIANA = selectedTimeZone;
				// A name that is not in the dictionary throws KeyNotFoundException, which leads to
				// the error popup and a return below.
				newTimezone = availableTimezonesIANA[newTimezoneIANA];
			}
			catch (Exception e)
			{
				string errorMsg = "Error while finding the selected TimeZone. " + e;
				_sm.Popup_ErrorMessagePopup.Display(errorMsg, 3f);
				Debug.LogError(errorMsg);
				_sm.Back();
				return;
			}

			// The old zone comes from User.TimeZone, whose id is changed only in OnUpdatedSuccess,
			// so it still holds the previous zone here.
			_sm.AuthManager.User.ActiveSchedule.ChangeScheduleTimezone(_sm.AuthManager.User.TimeZone, newTimezone);

			foreach (Schedule schedule in _sm.AuthManager.User.AvailableSchedules)
			{
				// Skips the active schedule so it is not converted a second time if it is also in
				// AvailableSchedules.
				if (schedule != _sm.AuthManager.User.ActiveSchedule)
				{
					schedule.ChangeScheduleTimezone(_sm.AuthManager.User.TimeZone, newTimezone);
				}
			}

			_sm.AuthManager.User.UpdatePropertiesFromDb(new Dictionary<string, object>
			{
				{ "TimeZoneId", newTimezoneIANA },
				{ "ActiveSchedule", _sm.AuthManager.User.ActiveSchedule },
				{ "AvailableSchedules", _sm.AuthManager.User.AvailableSchedules }
			}, OnUpdatedSuccess, error =>
			{
				// Swapping the source and target zones undoes the conversion made before the
				// update.
				_sm.AuthManager.User.ActiveSchedule.ChangeScheduleTimezone(newTimezone, _sm.AuthManager.User.TimeZone);
				foreach (Schedule schedule in _sm.AuthManager.User.AvailableSchedules)
				{
					if (schedule != _sm.AuthManager.User.ActiveSchedule)
					{
						schedule.ChangeScheduleTimezone(newTimezone, _sm.AuthManager.User.TimeZone);
					}
				}
			}, true);
		}

		protected void OnUpdatedSuccess()
		{
			AppManager.SetLoadingScreen(false, null, 0f);
			// The stored id changes only after the database update has succeeded.
			_sm.AuthManager.User.TimeZoneId = newTimezoneIANA;
			_sm.Back();
		}
	}
}
