/*
 * Runs the panel for choosing a day and time slot with a salesperson, then creating or moving a
 * call. Open wires the UI events; it uses the canvas, buttons, calendar, list viewer and
 * outside-click checker, which this class never assigns, so they need to be set before Open runs.
 * Picking a calendar day loads that salesperson's availabilities and lays them out as rows of
 * slots. Toggling a slot records its start time and enables Schedule. Scheduling converts the
 * choice to UTC, saves the call, then finds or creates its activity and finally calls the
 * overridable GoToNextState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Aldalix;

namespace Desktop
{
    public class DesktopScheduleCall
    {
        private const float defaultContentHeight = 400.0f;

        protected Call call;
        
        protected DateTime selectedDate;
        protected DateTime selectedTime;

        protected Canvas canvas;

        protected RectTransform contentRectTransform;
        
        protected Button button_Back;
        protected Button button_Schedule;
        
        protected CalendarPicker calendarPicker_Calendar;
        protected ToggleGroupExtension toggleGroup_TimeSlots;
        protected ListViewer listViewer_AvailableTimes;

        protected float contentHeightBase;

        protected TMP_Text NoAvailableTimesLabel;
        protected CheckOnOutsideClick CheckOnOutsideClick;

        protected string callerId;
        protected string calleeId;
        protected string companyId;
        protected string customerId;

        protected User customer;
        protected string salespersonId;
        protected User salesperson;
        
        protected User localUser;
        protected User remoteUser;
        
        List<ListViewerData> availableTimesListData = new();
        List<TimeInterval> availableTimes = new();

        private Action _onClose;
        private bool _isOpen;
        private DesktopStateMachine _sm;
        /// <summary>
        /// ShowtimeSlots lays out rows with this width and OnAvailableTimeToggleValueChanged maps a
        /// row and toggle back to a slot with it, so both must use the same value.
        /// </summary>
        private int _timeSlotColumns = 4;

        public DesktopScheduleCall(DesktopStateMachine stateMachine)
        {
            _sm = stateMachine;
        }

        protected void Open(Call call)
        {
            _isOpen = true;
            
            this.call = call;

            canvas.enabled = true;
            
            button_Schedule.onClick.AddListener(OnButtonScheduleClicked);
            button_Back.onClick.AddListener(OnCloseButtonClicked);
            
            calendarPicker_Calendar.OnCalendarDayClickEvent.AddListener(OnSelectedDate);
            
            listViewer_AvailableTimes.ToggleValueChangedEvent.AddListener(OnAvailableTimeToggleValueChanged);
            listViewer_AvailableTimes.ListUpdatedEvent.AddListener(OnAvailableTimesListUpdated);

            CheckOnOutsideClick.AddListener(OnCloseButtonClicked);
        }

        public void Close()
        {
            // Makes a second Close, such as a back click followed by an outside click, a no-op.
            if (!_isOpen)
                return;

            canvas.enabled = false;
            
            // Removes exactly the listeners Open added, so reopening does not attach duplicate
            // handlers.
            button_Schedule.onClick.RemoveListener(OnButtonScheduleClicked);
            button_Back.onClick.RemoveListener(OnCloseButtonClicked);
            
            calendarPicker_Calendar.OnCalendarDayClickEvent.RemoveListener(OnSelectedDate);
            
            listViewer_AvailableTimes.ToggleValueChangedEvent.RemoveListener(OnAvailableTimeToggleValueChanged);
            listViewer_AvailableTimes.ListUpdatedEvent.RemoveListener(OnAvailableTimesListUpdated);
            
            CheckOnOutsideClick.RemoveListener(OnCloseButtonClicked, false);

            // Disables Schedule, drops the loaded slots and resets the calendar, so the next Open
            // starts with no selection.
            Clear();
            
            _isOpen = false;
        }

        private void Display()
        {
            ShowtimeSlots(_timeSlotColumns);
        }

        private void ShowtimeSlots(int columns)
        {
            if (columns < 1)
            {
                columns = 1;
            }

            availableTimesListData.Clear();
            if (availableTimes.Count == 0)
            {
                NoAvailableTimesLabel.gameObject.SetActive(true);
                listViewer_AvailableTimes.SetData(availableTimesListData);
                return;
            }
            else
            {
                NoAvailableTimesLabel.gameObject.SetActive(false);
            }

            int totalInterval = availableTimes.Count;
            // Example: 6 slots in 4 columns gives ceil(6 / 4) = 2 rows. The second row fills
            // indices 4 and 5 and leaves columns 2 and 3 empty.
            int numOfRow = Mathf.CeilToInt((float)totalInterval / columns);

            for (int i = 0; i < numOfRow; ++i)
            {
                var timesInRow = new string[columns];
                var isIntervalsSetInRow = new bool[columns];

                // Populate timesInRow, up to (could be less than) col timesInRow
                for (int j = 0; j < columns; ++j)
                {
                    int index = i * columns + j;
                    if (index < totalInterval)
                    {
                        // Puts the slot's time of day onto the selected date and marks it UTC, so
                        // the formatter can shift it into the signed-in user's local time.
                        DateTime time =
                            DateTime.SpecifyKind(selectedDate.Add(availableTimes[index].Start.TimeOfDay), DateTimeKind.Utc);
                        timesInRow[j] = DateTimeUtility.GetFormattedTime_UTCtoLocalTime(time, _sm.AuthManager.User);
                        isIntervalsSetInRow[j] = true;
                    }
                    else
                    {
                        timesInRow[j] = string.Empty;
                        isIntervalsSetInRow[j] = false;
                    }
                }

                // Each slot's label is added twice, so a 4-column row holds 8 labels.
                var buttonLabels = new List<string>(columns * 2);
                for (int j = 0; j < columns; ++j)
                {
                    buttonLabels.Add(timesInRow[j]);
                    buttonLabels.Add(timesInRow[j]);
                }

                // Flags start at column 1, giving columns - 1 entries (3 for 4 columns); each is
                // true only when that column holds a real slot.
                var buttonGroups = new List<bool>(Math.Max(columns - 1, 0));
                for (int j = 1; j < columns; ++j)
                {
                    buttonGroups.Add(isIntervalsSetInRow[j]);
                }

                availableTimesListData.Add(new ListViewerData(buttonLabels, buttonGroups, new List<bool>()));
            }

            listViewer_AvailableTimes.SetData(availableTimesListData);
        }

        private void Clear()
        {
            button_Schedule.interactable = false;
            
            availableTimes.Clear();
            calendarPicker_Calendar.ResetSelectedDate();
        }
        
        private void OnAvailableTimeToggleValueChanged(int index, int toggleId, bool value)
        {
            if(value)
            {
                // Example: row 1, toggle 1 with 4 columns picks slot 1 * 4 + 1 = 5. Only turning a
                // toggle on updates selectedTime.
                selectedTime = availableTimes[index * _timeSlotColumns + toggleId].Start;
            }

            // The button state follows the whole group, not this single toggle, so turning one off
            // while another stays on keeps Schedule enabled.
            if (toggleGroup_TimeSlots.AnyTogglesOn())
            {
                button_Schedule.interactable = true;
            }
            else
            {
                button_Schedule.interactable = false;
            }
        }
        
        private void OnCloseButtonClicked()
        {
            Close();
        }
        
        private void OnButtonScheduleClicked()
        {
            ScheduleOrRescheduleCall();
        }

        private void OnSelectedDate(DateTime dt)
        {
            selectedDate = dt;
            // Replaces the slot list for the new day; Schedule is disabled because any earlier
            // slot toggle belongs to the old layout.
            availableTimes = salesperson.ActiveSchedule.GetAvailabilities(dt, localUser, remoteUser);
            button_Schedule.interactable = false;
            Display();
        }

        private void OnAvailableTimesListUpdated(float listHeight)
        {
            SetContentRect(listHeight);
        }

        private void SetContentRect(float height)
        {
        }

        private void ScheduleOrRescheduleCall()
        {
            // The slot time is taken in the user's local time of day, added to the chosen date,
            // and converted back to UTC for storage.
            DateTime dt = selectedDate.Add(DateTimeUtility.ToLocalTime(selectedTime, _sm.AuthManager.User).TimeOfDay);

            // A call passed to Open is moved to the new time; otherwise a new call is created.
            if (call != null)
            {
                RescheduleCall(call, DateTimeUtility.ToUniversalTime(dt, _sm.AuthManager.User));
            }
            else
            {
                ScheduleCall(DateTimeUtility.ToUniversalTime(dt, _sm.AuthManager.User));
            }
        }
		
        private void ScheduleCall(DateTime dateTimeUTC)
        {
            // Without a customer, an error popup is shown and logged, and nothing is saved.
            if (customer == null)
            {
                var err = "Could not schedule a call. Customer is not specified.";
                _sm.Popup_ErrorMessagePopup.Display(err);
                Debug.LogError(err);
                return;
            }

            // Stored in the field so CreateOrUpdateActivity can read the new call's Id and
            // scheduled time.
            call = new Call(dateTimeUTC, companyId, callerId, calleeId);
            // The token is regenerated for the call's Id and time, with 86,400 (3600 × 24) as the
            // third argument.
            call.AgoraToken = _sm.AgoraManager.GenerateToken(call.Id, dateTimeUTC, 3600 * 24);

            // The coroutine runs on the state machine because this class is not a MonoBehaviour;
            // the activity step starts only from the save callback.
            _sm.StartCoroutine(call.AddOrUpdateDbWithTask(() =>
            {
                CreateOrUpdateActivity();
            }));
        }

        private void RescheduleCall(Call call, DateTime dateTimeUTC)
        {
            call.AgoraToken = _sm.AgoraManager.GenerateToken(call.Id, dateTimeUTC, 3600 * 24);
            call.ScheduledDateTime = dateTimeUTC;

            _sm.StartCoroutine(call.AddOrUpdateDbWithTask(() =>
            {
                CreateOrUpdateActivity();
            }));
        }
        
        private void CreateOrUpdateActivity()
        {
            Activity activity = new();
            // Queries activities with the call's Id and the salesperson's Id as key-value
            // parameters, and uses the first result if there is one.
            _sm.StartCoroutine(activity.GetAllWithTask<Activity>( activities =>
            {
                Activity currentActivity = activities.FirstOrDefault();

                if (currentActivity == null)
                {
                    // No matching activity: a new call-scheduled activity is built from the
                    // customer's details and the call's Id and time.
                    currentActivity = new Activity(customer.FullNameOrEmail, ActivityTypes.CALLSCHEDULED, customer.CompanyId, customer.Id, customer.AssociatedUserId, null, call.Id, call.ScheduledDateTime);
                }
                else
                {
                    currentActivity = activities[0];
                    currentActivity.ScheduledDateTime = call.ScheduledDateTime;
                }

                // GoToNextState runs only after the activity save calls back; on a failed query
                // only the loading screen is hidden and no state change follows.
                _sm.StartCoroutine(currentActivity.AddOrUpdateDbWithTask(() =>
                    {
                        GoToNextState();
                    }));
                
            }, error =>
            {
                AppManager.SetLoadingScreen(false);
            }, new Dictionary<string, string>
            {
                { "CallId", call.Id },
                { "SalespersonId", salesperson.Id },
            }, null, true, false));
        }

        /// <summary>
        /// Empty here; a derived type can override it to move on after a successful save.
        /// </summary>
        protected virtual void GoToNextState()
        {
        }
    }
}
