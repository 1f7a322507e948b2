/*
 * Draws a month as a fixed grid of 42 day toggles built once in Awake; Display(date) relabels them
 * for that date's month and hides cells outside it. The selection lives in _selectedDate. Clicking
 * a day stores it and raises the event, while SelectDateWithoutNotify changes it silently.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App
{
    // A month calendar (weeks start on Monday): a day's toggle selects that date and raises OnCalendarDayClickEvent.
    public class CalendarPicker : AppComponent
    {
        [Serializable] public class CalendarDayClickEvent : UnityEvent<DateTime> { }

        /// <summary>
        /// Six weeks of seven days, enough for any month: a 31-day month whose 1st is a Sunday
        /// needs 6 + 31 = 37 cells.
        /// </summary>
        private const int DayCellCount = 42;

        public TMP_Text MonthLabel;
        public Button PreviousMonthButton;
        public Button NextMonthButton;
        public Toggle DayTogglePrefab;
        public Transform DaysContainer;

        public CalendarDayClickEvent OnCalendarDayClickEvent = new CalendarDayClickEvent();

        private readonly List<Toggle> _dayToggles = new List<Toggle>();
        private DateTime _displayedMonth;
        private DateTime? _selectedDate;

        /// <summary>
        /// Monday on or before the 1st: (DayOfWeek + 6) % 7 is the number of days since Monday, so
        /// a Sunday 1st (0) steps back 6.
        /// </summary>
        private DateTime FirstCellDate => _displayedMonth.AddDays(-(((int)_displayedMonth.DayOfWeek + 6) % 7));
        private static DateTime Today => DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified);

        #region Unity Callback

        private void Awake()
        {
            base.Awake();

            for (int i = 0; i < DayCellCount; i++)
            {
                // Copies i because one for variable is shared by every lambda; without the copy
                // each toggle would report index 42.
                int index = i;
                Toggle dayToggle = Instantiate(DayTogglePrefab, DaysContainer);
                dayToggle.onValueChanged.AddListener(isOn => OnDayToggleValueChanged(index, isOn));
                _dayToggles.Add(dayToggle);
            }
            // The template is hidden only after cloning, so the clones start active.
            DayTogglePrefab.gameObject.SetActive(false);

            PreviousMonthButton.onClick.AddListener(() => Display(_displayedMonth.AddMonths(-1)));
            NextMonthButton.onClick.AddListener(() => Display(_displayedMonth.AddMonths(1)));

            Display(Today);
        }

        #endregion

        #region Core

        public void GoToToday()
        {
            SelectDateWithoutNotify(Today);
            OnCalendarDayClickEvent.Invoke(Today);
        }

        public DateTime GetSelectedDate()
        {
            return _selectedDate ?? Today;
        }

        public void ResetSelectedDate()
        {
            _selectedDate = null;
            Display(_displayedMonth);
        }

        public void SelectDateWithoutNotify(DateTime? date)
        {
            // Keeps only the date part, so the toggle comparison in Display matches cells at
            // midnight.
            _selectedDate = date?.Date;
            Display(_selectedDate ?? _displayedMonth);
        }

        public void Display()
        {
            Display(_selectedDate ?? Today);
        }

        public void Display(DateTime date)
        {
            _displayedMonth = new DateTime(date.Year, date.Month, 1);
            MonthLabel.text = _displayedMonth.ToString("MMMM yyyy");

            for (int i = 0; i < _dayToggles.Count; i++)
            {
                DateTime day = FirstCellDate.AddDays(i);
                Toggle dayToggle = _dayToggles[i];

                dayToggle.name = day.Day.ToString();
                dayToggle.GetComponentInChildren<TMP_Text>().text = day.Day.ToString();
                // Lifted comparison: false for every cell when no date is selected.
                dayToggle.SetIsOnWithoutNotify(day == _selectedDate);
                dayToggle.gameObject.SetActive(day.Month == _displayedMonth.Month);
            }
        }

        private void OnDayToggleValueChanged(int index, bool isOn)
        {
            if (!isOn)
            {
                // Redrawing turns the still-selected day's toggle back on, so clicking it again
                // does not clear the selection.
                Display(_displayedMonth);
                return;
            }

            DateTime day = FirstCellDate.AddDays(index);
            SelectDateWithoutNotify(day);
            OnCalendarDayClickEvent.Invoke(day);
        }

        #endregion
    }
}
