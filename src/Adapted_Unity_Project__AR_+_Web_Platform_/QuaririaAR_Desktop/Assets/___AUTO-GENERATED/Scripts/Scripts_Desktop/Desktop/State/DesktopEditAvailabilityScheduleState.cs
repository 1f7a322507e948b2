/*
 * Lets the signed-in user add a new availability schedule, or edit a copy of an existing one, by
 * turning weekdays on and off and managing each day's timeslots before saving. Enter reads an
 * optional schedule index, wires the UI listeners, builds the working schedule and seeds per-day
 * layout data, then calls Display. Every toggle, timeslot or description change writes to the
 * working schedule and redraws through Display. The timeslot lists report their heights back
 * through OnTimeslotListUpdated, which updates the content height and each day panel's height and
 * offset. Saving writes the schedule into the user's list, persists it through a coroutine and
 * returns with Back on success, while Exit and Clear undo what Enter set up.
 */
using Desktop;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aldalix.FiniteStateMachine;
using UnityEngine.UI;
using App;
using UnityEngine.Animations;
using UnityEngine.Events;

namespace Desktop
{
    public class DesktopEditAvailabilityScheduleState : State
    {
        private DesktopStateMachine _sm;

        /// <summary>
        /// Index into the user's AvailableSchedules of the schedule being edited, or -1 when a new
        /// schedule is being added.
        /// </summary>
        private int scheduleIdx;
        /// <summary>
        /// Working schedule that all UI handlers change; it only reaches the user's list when one
        /// of the save buttons is pressed.
        /// </summary>
        private Schedule schedule;
        private User salesperson;
        private bool editingSchedule;

        /// <summary>
        /// Day and slot chosen when a timeslot button was pressed, kept so the popup callbacks know
        /// which slot to add to or change.
        /// </summary>
        private int currDayIndex;

        private int currIndex;

        /// <summary>
        /// Height of one list row; a day panel is seeded as one header row plus one row per slot,
        /// so a day with 2 slots starts at 72 + 2 * 72 = 216.
        /// </summary>
        private const float rowHeight = 72;
        /// <summary>
        /// Reset to 0 by Display and grown by OnTimeslotListUpdated; whatever has been added when
        /// Display reaches its last line becomes the scroll content height.
        /// </summary>
        private float contentHeight;

        /// <summary>
        /// From and to times shown in the edit popup, kept so the popup can be reopened with the
        /// same values after an error.
        /// </summary>
        private DateTime currFromTime;
        private DateTime currToTime;

        // Day Adjustment
        List<DayMetadata> scheduleDayMetadata = new List<DayMetadata>();

        /// <summary>
        /// Layout of one day panel, stored by day index in scheduleDayMetadata.
        /// </summary>
        private class DayMetadata
        {
            public float ItemHeight { get; set; }
            public float ItemPositionY { get; set; }
            public DayMetadata(float itemHeight, float itemPositionY)
            {
                ItemHeight = itemHeight;
                ItemPositionY = itemPositionY;
            }
        }

        public DesktopEditAvailabilityScheduleState(DesktopStateMachine stateMachine) : base("DesktopEditAvailabilityScheduleState", stateMachine)
        {
            _sm = stateMachine;
        }

        public override void Enter()
        {
            base.Enter();

            salesperson = _sm.AuthManager.User;

            scheduleIdx = -1;
            // Only a single boxed int switches to edit mode; a missing, null or non-int parameter
            // leaves the index at -1, which means add mode.
            if (parameters.Length == 1 && parameters[0] != null && parameters[0].GetType() == typeof(int))
                scheduleIdx = int.Parse(parameters[0].ToString());

            _sm.SalespersonViewsEditSchedule_Canvas.enabled = true;

            // Each listener added here is removed in Exit; otherwise entering the state again
            // would attach a second copy and every click would be handled twice.
            _sm.SalespersonViewsEditSchedule_InputField_Description.onValueChanged.AddListener(OnInputChanged);
            _sm.SalespersonViewsEditSchedule_Button_MainAction.onClick.AddListener(OnButtonSaveScheduleClicked);
            _sm.SalespersonViewsEditSchedule_Button_SetDefault.onClick.AddListener(OnButtonSaveAndSetDefaultClicked);
            _sm.SalespersonViewsEditSchedule_Button_Back.onClick.AddListener(OnButtonBackClicked);

            for (int i = 0; i < _sm.SalespersonViewsEditSchedule_ListViewer_DayTimeslots.Count; i++)
            {
                // A copy of the loop variable is needed because all lambdas share i, which holds
                // Count once the loop ends.
                int capturedIndex = i;
                // The viewer reports (row index, button id); the day comes from the captured
                // index, and the arguments are reordered for OnTimeslotButtonClicked.
                _sm.SalespersonViewsEditSchedule_ListViewer_DayTimeslots[i].ButtonPressedEvent.AddListener((int index, int buttonId) => OnTimeslotButtonClicked(capturedIndex, buttonId, index));
                _sm.SalespersonViewsEditSchedule_ListViewer_DayTimeslots[i].ListUpdatedEvent.AddListener((float height) => OnTimeslotListUpdated(capturedIndex, height));
            }
            for (int i = 0; i < _sm.SalespersonViewsEditSchedule_Toggle_DayEnabled.Count; i++)
            {
                int capturedIndex = i;
                _sm.SalespersonViewsEditSchedule_Toggle_DayEnabled[i].onValueChanged.AddListener((bool isOn) => OnDayToggleValueChanged(capturedIndex, isOn));
            }

            editingSchedule = (scheduleIdx != -1);
            if (editingSchedule)
            {
                // A deep copy, so leaving with Back discards the edits and keeps the stored
                // schedule unchanged.
                schedule = salesperson.AvailableSchedules[scheduleIdx].DeepCopy();
            }
            else
            {
                schedule = new Schedule(_sm.AuthManager.User);
            }

            for (int dayIndex = 0; dayIndex < schedule.ScheduleDays.Count; dayIndex++)
            {
                // Y positions start at 0 and are filled in once each day's list reports its
                // height.
                scheduleDayMetadata.Add(new DayMetadata(rowHeight + (schedule.ScheduleDays[dayIndex].ScheduleSlots.Count * rowHeight), 0));
            }
            Display();
        }

        public override void Exit()
        {
            base.Exit();

            _sm.SalespersonViewsEditSchedule_Canvas.enabled = false;

            for (int i = 0; i < _sm.SalespersonViewsEditSchedule_Toggle_DayEnabled.Count; i++)
            {
                // Toggle and list viewer listeners are added as lambdas, so they can only be
                // removed with RemoveAllListeners, which also drops any other listeners on those
                // events.
                _sm.SalespersonViewsEditSchedule_Toggle_DayEnabled[i].onValueChanged.RemoveAllListeners();
            }
            _sm.SalespersonViewsEditSchedule_InputField_Description.onValueChanged.RemoveListener(OnInputChanged);
            _sm.SalespersonViewsEditSchedule_Button_MainAction.onClick.RemoveListener(OnButtonSaveScheduleClicked);
            _sm.SalespersonViewsEditSchedule_Button_SetDefault.onClick.RemoveListener(OnButtonSaveAndSetDefaultClicked);
            _sm.SalespersonViewsEditSchedule_Button_Back.onClick.RemoveListener(OnButtonBackClicked);

            for (int i = 0; i < _sm.SalespersonViewsEditSchedule_ListViewer_DayTimeslots.Count; i++)
            {
                _sm.SalespersonViewsEditSchedule_ListViewer_DayTimeslots[i].ButtonPressedEvent.RemoveAllListeners();
                _sm.SalespersonViewsEditSchedule_ListViewer_DayTimeslots[i].ListUpdatedEvent.RemoveAllListeners();
            }
        }

        public override bool Validate()
        {
            // This state puts no condition on entering.
            return true;
        }

        public override void Display()
        {
            base.Display();

            if (editingSchedule)
            {
                _sm.SalespersonViewsEditSchedule_Label_Title.text = $"Edit schedule";
            }
            else
            {
                _sm.SalespersonViewsEditSchedule_Label_Title.text = $"Add schedule";
            }

            _sm.SalespersonViewsEditSchedule_InputField_Description.text = (schedule != null) ? schedule.Description : "";

            contentHeight = 0;
            // The loop assumes seven days: the toggles, disabled panels, list viewers and
            // ScheduleDays must each have at least seven entries.
            for (int i = 0; i < 7; i++)
            {
                _sm.SalespersonViewsEditSchedule_Toggle_DayEnabled[i].SetIsOnWithoutNotify((schedule != null) ? schedule.ScheduleDays[i].IsEnabled : false);
                // A disabled day shows its disabled panel in place of its timeslot list.
                _sm.SalespersonViewsEditSchedule_Panel_DisabledDays[i].gameObject.SetActive((schedule != null) ? !schedule.ScheduleDays[i].IsEnabled : true);
                _sm.SalespersonViewsEditSchedule_ListViewer_DayTimeslots[i].gameObject.SetActive((schedule != null) ? schedule.ScheduleDays[i].IsEnabled : false);
                List<ListViewerData> listViewerData = new List<ListViewerData>();
                if (schedule != null)
                {
                    for (int j = 0; j < schedule.ScheduleDays[i].ScheduleSlots.Count; j++)
                    {
                        ScheduleTimeSlot slot = schedule.ScheduleDays[i].ScheduleSlots[j];
                        // Each row holds the slot's from and to times in the user's local time,
                        // plus one flag that is false only for the first slot of the day.
                        listViewerData.Add(new ListViewerData(
                            new List<string>
                            {
                                DateTimeUtility.GetFormattedTime_UTCtoLocalTime(slot.FromTime, _sm.AuthManager.User),
                                DateTimeUtility.GetFormattedTime_UTCtoLocalTime(slot.ToTime, _sm.AuthManager.User)
                            },
                            new List<bool>
                            {
                                j != 0
                            }));
                    }
                }
                _sm.SalespersonViewsEditSchedule_ListViewer_DayTimeslots[i].SetData(listViewerData);

            }
            // Applies the heights and offsets stored in scheduleDayMetadata, which
            // OnTimeslotListUpdated fills in.
            if (schedule != null)
            {
                for (int dayIndex = 0; dayIndex < _sm.SalespersonViewsEditSchedule_Panel_Days.Count; dayIndex++)
                {
                    _sm.SalespersonViewsEditSchedule_Panel_Days[dayIndex].transform.GetComponent<RectTransform>().sizeDelta = new Vector2(_sm.SalespersonViewsEditSchedule_Panel_Days[dayIndex].transform.GetComponent<RectTransform>().sizeDelta.x, scheduleDayMetadata[dayIndex].ItemHeight);
                    _sm.SalespersonViewsEditSchedule_Panel_Days[dayIndex].transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, scheduleDayMetadata[dayIndex].ItemPositionY);
                }
            }

            _sm.SalespersonViewsEditSchedule_RectTransform_Content.sizeDelta = new Vector2(_sm.SalespersonViewsEditSchedule_RectTransform_Content.sizeDelta.x, contentHeight);
        }

        public override void Clear()
        {
            base.Clear();
            editingSchedule = false;
            schedule = null;
            scheduleIdx = -1;
            scheduleDayMetadata.Clear();
        }

        private void OnDayToggleValueChanged(int itemId, bool value)
        {
            // The day's slots are kept when it is disabled; only the flag changes, so turning the
            // day back on shows the same slots again.
            schedule.ScheduleDays[itemId].IsEnabled = value;
            Display();
        }

        private void OnTimeslotListUpdated(int itemId, float listHeight)
        {            
            // Metadata is empty after Clear and before Enter seeds it, so list updates at those
            // times are ignored.
            if (scheduleDayMetadata.Count == 0)
            {
                return;
            }
            // A disabled day adds only one row's height whatever its list reports.
            contentHeight += schedule.ScheduleDays[itemId].IsEnabled ? listHeight : rowHeight;
            scheduleDayMetadata[itemId].ItemHeight = schedule.ScheduleDays[itemId].IsEnabled ? listHeight : rowHeight;

            // The offset is the sum of the stored heights of earlier days, so it is only right if
            // those days reported first. Example: day 0 enabled at 216 and day 1 disabled give day
            // 2 an offset of 216 + 72 = 288, stored as -288.
            float dayOffset = 0f;
            for (int dayIndex = 0; dayIndex < _sm.SalespersonViewsEditSchedule_Panel_Days.Count; dayIndex++)
            {
                if (dayIndex == itemId)
                {
                    break;
                }
                dayOffset += schedule.ScheduleDays[dayIndex].IsEnabled ? scheduleDayMetadata[dayIndex].ItemHeight : rowHeight;
            }            

            scheduleDayMetadata[itemId].ItemPositionY = -dayOffset;
        }

        private void OnTimeslotButtonClicked(int dayId, int buttonId, int index)
        {
            currDayIndex = dayId;
            currIndex = index;

            // Ids 0 and 1 edit the pressed slot, 2 deletes it, and 3 adds a slot to the day; any
            // other id only records the day and index.
            if (buttonId == 0 || buttonId == 1)
            {
                ShowEditTimeslotPanel(schedule.ScheduleDays[currDayIndex].ScheduleSlots[index].FromTime, schedule.ScheduleDays[currDayIndex].ScheduleSlots[index].ToTime);
            }
            else if (buttonId == 2)
            {
                DeleteTimeslot(currDayIndex, currIndex);
            }
            else if (buttonId == 3)
            {
                ShowAddTimeslotPanel();
            }
        }
        private void OnButtonBackClicked()
        {
            _sm.Back();
        }

        private void OnButtonSaveScheduleClicked()
        {
            UpdateOrCreateSchedule();
        }

        /// <summary>
        /// Writes the schedule into the list and makes it active before saving; no error handler is
        /// passed, so these changes stay if the save fails.
        /// </summary>
        private void OnButtonSaveAndSetDefaultClicked()
        {
            if (!editingSchedule)
            {
                salesperson.AvailableSchedules.Add(schedule);
            }
            else
            {
                salesperson.AvailableSchedules[scheduleIdx] = schedule;
            }
            salesperson.ActiveSchedule = schedule;

            _sm.StartCoroutine(salesperson.AddOrUpdateDbWithTask(OnSalespersonUpdatedSuccess, null, null));
        }

        private void OnInputChanged(string value)
        {
            schedule.Description = value;

            // Saving through the main button is allowed only when the description is not blank
            // after trimming.
            _sm.SalespersonViewsEditSchedule_Button_MainAction.interactable = CanSave();
        }

        private bool CanSave()
        {
            return _sm.SalespersonViewsEditSchedule_InputField_Description.text.Trim() != "";
        }

        private void ShowEditTimeslotPanel(DateTime from, DateTime to)
        {
            currFromTime = from;
            currToTime = to;
            // Casting the day index to DayOfWeekStartsWithMonday puts the day's name in the popup
            // title.
            _sm.Popup_ConfirmationPopup_TitleTimeslot.Display(true, false, "Cancel", "Save", $"Edit {(DayOfWeekStartsWithMonday)currDayIndex}'s timeslot", from, to, _sm.AuthManager.User, null, null, OnShowEditTimeslotPanelSucess, OnShowEditTimeslotPanelError);
        }

        private void OnShowEditTimeslotPanelSucess(DateTime from, DateTime to)
        {
            EditTimeslot(currDayIndex, currIndex, from, to);
        }

        private void OnShowEditTimeslotPanelError(string error)
        {
            // Shows the error for 3, then reopens the edit popup with the times it had before, so
            // the user can try again.
            _sm.Popup_ErrorMessagePopup.Display(error, 3);
            Debug.Log(error);
            ShowEditTimeslotPanel(currFromTime, currToTime);
        }
        private void ShowAddTimeslotPanel()
        {
            _sm.Popup_ConfirmationPopup_TitleTimeslot.Display(true, false, "Cancel", "Add", $"Add {(DayOfWeekStartsWithMonday)currDayIndex}'s timeslot", ScheduleTimeSlot.GetDefaultTimeFrom(_sm.AuthManager.User), ScheduleTimeSlot.GetDefaultTimeTo(_sm.AuthManager.User), _sm.AuthManager.User, null, null, OnShowAddTimeslotPanelSucess, OnShowAddTimeslotPanelError);
        }

        private void OnShowAddTimeslotPanelSucess(DateTime from, DateTime to)
        {
            AddTimeslot(currDayIndex, from, to);
        }

        private void OnShowAddTimeslotPanelError(string error)
        {
            _sm.Popup_ErrorMessagePopup.Display(error, 3);
            Debug.Log(error);
            // Reopens the add popup with the default times instead of the ones that were rejected.
            ShowAddTimeslotPanel();
        }

        private void AddTimeslot(int dayOfTheWeekIdx, DateTime from, DateTime to)
        {
            // Slots are appended at the end of the day's list.
            schedule.ScheduleDays[dayOfTheWeekIdx].ScheduleSlots.Add(new ScheduleTimeSlot(from, to));
            Display();
        }

        private void EditTimeslot(int dayOfTheWeekIdx, int idx, DateTime from, DateTime to)
        {
            schedule.ScheduleDays[dayOfTheWeekIdx].ScheduleSlots[idx] = new ScheduleTimeSlot(from, to);
            Display();
        }

        private void DeleteTimeslot(int dayOfTheWeekIdx, int idx)
        {
            schedule.ScheduleDays[dayOfTheWeekIdx].ScheduleSlots.RemoveAt(idx);
            Display();
        }

        /// <summary>
        /// Copies the list and the active schedule before changing anything, so the error callback
        /// can put both back if the save fails.
        /// </summary>
        private void UpdateOrCreateSchedule()
        {
            List<Schedule> schedulesBefore = new List<Schedule>(salesperson.AvailableSchedules);
            Schedule activeScheduleBefore = salesperson.ActiveSchedule;

            if (editingSchedule)
            {
                // When the edited schedule has the same Id as the active one, the active schedule
                // is replaced too, so the two stay the same object.
                if (salesperson.AvailableSchedules[scheduleIdx].Id == salesperson.ActiveSchedule.Id)
                {
                    salesperson.ActiveSchedule = schedule;
                }
                salesperson.AvailableSchedules[scheduleIdx] = schedule;
            }
            else
            {
                salesperson.AvailableSchedules.Add(schedule);
            }

            _sm.StartCoroutine(salesperson.AddOrUpdateDbWithTask(OnSalespersonUpdatedSuccess, error =>
            {
                salesperson.AvailableSchedules = schedulesBefore;
                salesperson.ActiveSchedule = activeScheduleBefore;
            }, null));
        }

        private void OnSalespersonUpdatedSuccess()
        {
            // Hides the loading screen before leaving the state.
            AppManager.SetLoadingScreen(false);

            _sm.Back();
        }
    }
}
