/*
 * Shows a popup with two time pickers, a start and an end, each made of an hour scroll snap, a
 * minute scroll snap and an AM/PM toggle pair. Display runs the base popup setup, keeps the extra
 * callbacks, caches the panel containers and moves every picker to the user's local times. On
 * confirm, the selected labels are read back into 12-hour strings, placed on one fixed day,
 * converted to UTC and sent to the value callback, or an error text goes to the error callback.
 * Display must run before a confirm, because the containers and callbacks are set there.
 */
using System;
using System.Globalization;
using DanielLochner.Assets.SimpleScrollSnap;
using TimeZoneConverter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ConfirmationPopup_TitleTimeslot : ConfirmationPopup_Title
    {
        /// <summary>
        /// Receives the chosen range after conversion to universal time, not the local times shown
        /// in the pickers.
        /// </summary>
        public delegate void ConfirmButtonPressWithValue(DateTime fromTime, DateTime toTime);
        protected ConfirmButtonPressWithValue onConfirmButtonClickedWithValue;
        protected Action<string> onConfirmButtonClickedError;
        
        public Toggle Toggle_FromAM;
        public Toggle Toggle_FromPM;
        public Toggle Toggle_ToAM;
        public Toggle Toggle_ToPM;
        public SimpleScrollSnap ScrollSnap_HourFrom;
        public SimpleScrollSnap ScrollSnap_MinuteFrom;
        public SimpleScrollSnap ScrollSnap_HourTo;
        public SimpleScrollSnap ScrollSnap_MinuteTo;
        
        private Transform parentHourFrom;
        private Transform parentMinuteFrom;
        private Transform parentHourTo;
        private Transform parentMinuteTo;
        
        /// <summary>
        /// Start and end of the last confirmed range in the user's local time, both on the same
        /// fixed calendar day.
        /// </summary>
        private DateTime fromDate;
        private DateTime toDate;
        
        /// <summary>
        /// Shows fromTime and toTime converted to the user's local time. The ConfirmButtonPress
        /// callback goes to the base Display, and the other two callbacks are kept here for
        /// ConfirmButtonClicked.
        /// </summary>
        public void Display(bool cancelButtonOutline, bool confirmButtonOutline, string cancelButtonText, string confirmButtonText, string title, DateTime fromTime, DateTime toTime, User user, CancelButtonPress onCancelButtonClicked, ConfirmButtonPress onConfirmButtonClicked, ConfirmButtonPressWithValue onConfirmButtonClickedWithValue, System.Action<string> onConfirmButtonClickedError, bool showBackButton = true)
        {
            Display(cancelButtonOutline, confirmButtonOutline, cancelButtonText, confirmButtonText, title, onCancelButtonClicked, onConfirmButtonClicked, showBackButton);
            this.onConfirmButtonClickedWithValue = onConfirmButtonClickedWithValue;
            this.onConfirmButtonClickedError = onConfirmButtonClickedError;
            // The first child of each scroll snap holds its panels in order, so
            // ConfirmButtonClicked can index it with SelectedPanel to reach the label the user
            // stopped on.
            parentHourFrom = ScrollSnap_HourFrom.transform.GetChild(0);
            parentMinuteFrom = ScrollSnap_MinuteFrom.transform.GetChild(0);
            parentHourTo = ScrollSnap_HourTo.transform.GetChild(0);
            parentMinuteTo = ScrollSnap_MinuteTo.transform.GetChild(0);

            DateTime from = DateTimeUtility.ToLocalTime(fromTime, user);
            DateTime to = DateTimeUtility.ToLocalTime(toTime, user);
            
            // Hour 1 maps to panel 0 and any other hour to 13 minus its 12-hour value, so 12 lands
            // on panel 1, 3 on panel 10 and 2 on panel 11.
            if(from.Hour % 12 == 1) ScrollSnap_HourFrom.GoToPanel(0);
            else ScrollSnap_HourFrom.GoToPanel(13 - int.Parse(from.ToString("hh")));
            // Minute 0 maps to panel 0 and any other minute m to panel 60 - m, so 15 goes to panel
            // 45.
            if(from.Minute == 0) ScrollSnap_MinuteFrom.GoToPanel(0);
            else ScrollSnap_MinuteFrom.GoToPanel(60 - from.Minute);
            // The invariant culture makes "tt" give AM or PM whatever the device culture is, so
            // the string comparison holds.
            if(from.ToString("tt", CultureInfo.InvariantCulture) == "AM"){
                Toggle_FromAM.isOn = true;
                Toggle_FromPM.isOn = false;
            }
            else{
                Toggle_FromAM.isOn = false;
                Toggle_FromPM.isOn = true;
            }
            
            if(to.Hour % 12 == 1) ScrollSnap_HourTo.GoToPanel(0);
            else ScrollSnap_HourTo.GoToPanel(13 - int.Parse(to.ToString("hh")));
            if(to.Minute == 0) ScrollSnap_MinuteTo.GoToPanel(0);
            else ScrollSnap_MinuteTo.GoToPanel(60 - to.Minute);
            if(to.ToString("tt", CultureInfo.InvariantCulture) == "AM"){
                Toggle_ToAM.isOn = true;
                Toggle_ToPM.isOn = false;
            }
            else{
                Toggle_ToAM.isOn = false;
                Toggle_ToPM.isOn = true;
            }
        }

        public override void Close()
        {
            base.Close();
        }

        protected override void ConfirmButtonClicked()
        {
            base.ConfirmButtonClicked();
            // Only the AM toggle decides the suffix; when it is off, the time is read as PM.
            string amPM_from = Toggle_FromAM.isOn?  "AM" : "PM";
            string amPM_to = Toggle_ToAM.isOn? "AM" : "PM";
            // Minutes come from the text of the label on the selected panel, not from the panel
            // index.
            string timeMinute_from = parentMinuteFrom.GetChild(ScrollSnap_MinuteFrom.SelectedPanel).GetComponentInChildren<TMP_Text>().text;
            string timeMinute_to = parentMinuteTo.GetChild(ScrollSnap_MinuteTo.SelectedPanel).GetComponentInChildren<TMP_Text>().text;

            // Single-digit minutes are padded to two digits so the string fits the "mm" part of
            // the exact format; for example 5 becomes 05.
            if(int.Parse(timeMinute_from) < 10) timeMinute_from = "0" + timeMinute_from;
            if(int.Parse(timeMinute_to) < 10) timeMinute_to = "0" + timeMinute_to;
                
            string time_from = parentHourFrom.GetChild(ScrollSnap_HourFrom.SelectedPanel).GetComponentInChildren<TMP_Text>().text + ":" + timeMinute_from + " " + amPM_from;
            string time_to = parentHourTo.GetChild(ScrollSnap_HourTo.SelectedPanel).GetComponentInChildren<TMP_Text>().text + ":" + timeMinute_to + " " + amPM_to;
            // Only the time of day from the parsed string is kept and added to one fixed date, so
            // both values share a day and the later check compares times alone; 09:30 PM becomes
            // 21:30 on that day.
            fromDate = new DateTime(2023, 1, 2).Add(DateTime.ParseExact(time_from, "hh:mm tt", CultureInfo.InvariantCulture).TimeOfDay);
            toDate = new DateTime(2023, 1, 2).Add(DateTime.ParseExact(time_to, "hh:mm tt", CultureInfo.InvariantCulture).TimeOfDay);

            // The signed-in user comes from the desktop or mobile state machine, chosen by the
            // platform flag.
            User user = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.AuthManager.User : AppStateMachine.Instance.AuthManager.User;

            DateTime fromUniversal = DateTimeUtility.ToUniversalTime(fromDate, user);
            DateTime toUniversal = DateTimeUtility.ToUniversalTime(toDate, user);

            // Equal start and end pass the check. The comparison uses the local values, while the
            // callback gets the UTC ones.
            if(toDate >= fromDate) onConfirmButtonClickedWithValue.Invoke(fromUniversal, toUniversal);
            else onConfirmButtonClickedError.Invoke("The final hour is less than the initial hour. Please select a valid range");
        }
    }
}
