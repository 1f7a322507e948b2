/*
 * Enter subscribes the buttons, calendar and time list and turns the loading screen on; Exit
 * removes the same listeners. A chosen day loads the salesperson's free slots, Display lays them
 * out two per row, and a time toggle records the chosen slot. Schedule saves the Call, then finds
 * or creates its Activity, then calls GoToNextState. The view fields, ids and users are never
 * assigned in this class and must be set before Enter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;
using Aldalix.FiniteStateMachine;

namespace App
{
    // Base of the customer's and the salesperson's schedule-a-call screens: a calendar day shows the salesperson's
    // free times for both users, and Schedule books the call (or moves the call given as parameters[0]).
    public class ScheduleCallState : State
    {
        /// <summary>
        /// Times per row; the toggle handler also uses it to turn a row and column back into a slot
        /// index.
        /// </summary>
        private const int TimeSlotColumns = 2;

        protected Call call;

        protected Canvas canvas;
        protected ScrollRect contentScrollRect;
        protected RectTransform contentRectTransform;

        protected Button button_Back;
        protected Button button_Schedule;

        protected CalendarPicker calendarPicker_Calendar;
        protected ToggleGroupExtension toggleGroup_TimeSlots;
        protected ListViewer listViewer_AvailableTimes;
        protected TMP_Text NoAvailableTimesLabel;

        /// <summary>
        /// Content height without the time list; the list's height is added to it on each update.
        /// </summary>
        protected float contentHeightBase;

        protected string companyId;
        protected string callerId;
        protected string calleeId;
        protected string customerId;
        protected string salespersonId;

        protected User customer;
        protected User salesperson;
        protected User localUser;
        protected User remoteUser;

        /// <summary>
        /// The calendar's date; a slot's time is added to it both for display and for booking.
        /// </summary>
        private DateTime _selectedDate;
        private DateTime _selectedTime;
        private List<TimeInterval> _availableTimes = new List<TimeInterval>();

        private AppStateMachine _sm;

        public ScheduleCallState(string name, AppStateMachine stateMachine) : base(name, stateMachine)
        {
            _sm = stateMachine;
        }

        #region State

        public override void Enter()
        {
            // A null or absent parameter means a new call is booked on Schedule.
            call = parameters.Length > 0 ? parameters[0] as Call : null;

            canvas.enabled = true;

            button_Back.onClick.AddListener(OnButtonBackClicked);
            button_Schedule.onClick.AddListener(OnButtonScheduleClicked);
            calendarPicker_Calendar.OnCalendarDayClickEvent.AddListener(OnSelectedDate);
            listViewer_AvailableTimes.ToggleValueChangedEvent.AddListener(OnAvailableTimeToggleValueChanged);
            listViewer_AvailableTimes.ListUpdatedEvent.AddListener(OnAvailableTimesListUpdated);

            // Within this class only OnFailure hides the loading screen again.
            AppManager.SetLoadingScreen(true);

            base.Enter();
        }

        public override void Exit()
        {
            base.Exit();

            canvas.enabled = false;

            button_Back.onClick.RemoveListener(OnButtonBackClicked);
            button_Schedule.onClick.RemoveListener(OnButtonScheduleClicked);
            calendarPicker_Calendar.OnCalendarDayClickEvent.RemoveListener(OnSelectedDate);
            listViewer_AvailableTimes.ToggleValueChangedEvent.RemoveListener(OnAvailableTimeToggleValueChanged);
            listViewer_AvailableTimes.ListUpdatedEvent.RemoveListener(OnAvailableTimesListUpdated);
        }

        public override bool Validate()
        {
            return parameters.Length == 0 || parameters[0] == null || parameters[0] is Call;
        }

        #endregion

        #region View

        public override void Display()
        {
            base.Display();

            var rows = new List<ListViewerData>();
            NoAvailableTimesLabel.gameObject.SetActive(_availableTimes.Count == 0);

            // Rows go on until every slot is placed: 5 slots give rows 0, 1 and 2, and row 2's
            // second cell is empty.
            for (int row = 0; row * TimeSlotColumns < _availableTimes.Count; row++)
            {
                var labels = new List<string>();
                var columnsSet = new List<bool>();

                for (int column = 0; column < TimeSlotColumns; column++)
                {
                    int index = row * TimeSlotColumns + column;
                    // The slot's time of day goes on the selected date, is taken as UTC and is
                    // shown in the signed-in user's local time.
                    string time = index < _availableTimes.Count
                        ? DateTimeUtility.GetFormattedTime_UTCtoLocalTime(DateTime.SpecifyKind(_selectedDate.Add(_availableTimes[index].Start.TimeOfDay), DateTimeKind.Utc), _sm.AuthManager.User)
                        : string.Empty;

                    labels.Add(time);
                    labels.Add(time);

                    // Only columns after the first get a flag, telling whether that cell has a
                    // time; the flag is false for an odd last slot.
                    if (column > 0)
                        columnsSet.Add(index < _availableTimes.Count);
                }

                rows.Add(new ListViewerData(labels, columnsSet, new List<bool>()));
            }

            listViewer_AvailableTimes.SetData(rows);
        }

        public override void Clear()
        {
            base.Clear();

            button_Schedule.interactable = false;
            _availableTimes.Clear();
            calendarPicker_Calendar.ResetSelectedDate();
        }

        #endregion

        #region Events

        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnSelectedDate(DateTime date)
        {
            _selectedDate = date;
            // Slots are computed for both users; the button is disabled because no time of the new
            // day is chosen yet.
            _availableTimes = salesperson.ActiveSchedule.GetAvailabilities(date, localUser, remoteUser);
            button_Schedule.interactable = false;

            Display();
        }

        private void OnAvailableTimeToggleValueChanged(int index, int toggleId, bool value)
        {
            // Row 1, toggle 1 gives slot 1 * 2 + 1 = 3. Turning a toggle off keeps the old time,
            // but the button then follows whether any toggle is on.
            if (value)
                _selectedTime = _availableTimes[index * TimeSlotColumns + toggleId].Start;

            button_Schedule.interactable = toggleGroup_TimeSlots.AnyTogglesOn();
        }

        private void OnAvailableTimesListUpdated(float listHeight)
        {
            contentRectTransform.sizeDelta = new Vector2(contentRectTransform.sizeDelta.x, contentHeightBase + listHeight);
        }

        private void OnButtonScheduleClicked()
        {
            AppManager.SetLoadingScreen(true);

            // The reverse of Display: the slot time in local time goes on the selected date, and
            // the sum is converted to UTC for storage.
            DateTime localDateTime = _selectedDate.Add(DateTimeUtility.ToLocalTime(_selectedTime, _sm.AuthManager.User).TimeOfDay);
            DateTime dateTimeUTC = DateTimeUtility.ToUniversalTime(localDateTime, _sm.AuthManager.User);

            // A passed call keeps its id and only gets the new time and a new token.
            call ??= new Call(dateTimeUTC, companyId, callerId, calleeId);
            call.ScheduledDateTime = dateTimeUTC;
            call.AgoraToken = _sm.AgoraManager.GenerateToken(call.Id, dateTimeUTC, 3600 * 24);

            // The activity is written only after the call is saved; both writes report failure
            // through OnFailure.
            _sm.StartCoroutine(call.AddOrUpdateDbWithTask(CreateOrUpdateActivity, OnFailure));
        }

        #endregion

        #region Core

        private void CreateOrUpdateActivity()
        {
            // Finds the activity of this call and salesperson. If one exists only its time is
            // updated; otherwise a CALLSCHEDULED activity is built from the customer.
            _sm.StartCoroutine(new Activity().GetAllWithTask<Activity>(activities =>
            {
                Activity activity = activities.FirstOrDefault();

                if (activity == null)
                    activity = new Activity(customer.FullNameOrEmail, ActivityTypes.CALLSCHEDULED, customer.CompanyId, customer.Id, customer.AssociatedUserId, null, call.Id, call.ScheduledDateTime);
                else
                    activity.ScheduledDateTime = call.ScheduledDateTime;

                _sm.StartCoroutine(activity.AddOrUpdateDbWithTask(GoToNextState, OnFailure));
            }, OnFailure, new Dictionary<string, string>
            {
                { "CallId", call.Id },
                { "SalespersonId", salespersonId },
            }, null, true, false));
        }

        private void OnFailure(string error)
        {
            AppManager.SetLoadingScreen(false);
            _sm.Popup_ErrorMessagePopup.Display(error);
        }

        /// <summary>
        /// Does nothing here; it runs after both writes succeed, and an override decides where the
        /// screen goes next.
        /// </summary>
        protected virtual void GoToNextState()
        {
        }

        #endregion
    }
}
