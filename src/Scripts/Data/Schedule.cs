/*
 * Weekly availability: a ScheduleDay per weekday with time slots, plus event and gap lengths in
 * minutes. GetAvailabilities looks at the requested date and the days on either side of it. It
 * finds each day's entry through ConvertDayOfWeekToStartWithMonday, and enabled days generate
 * their free times. ChangeScheduleTimezone rewrites the slot times in place.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class Schedule : FirestoreDataModel
    {
        [FirestoreProperty]
        public List<ScheduleDay> ScheduleDays { get; set; } = new List<ScheduleDay>();
        /// <summary>
        /// The default is 45 minutes per event, followed by a 15-minute gap.
        /// </summary>
        [FirestoreProperty]
        public int EventDuration { get; set; } = 45;
        [FirestoreProperty]
        public int EventGapDuration { get; set; } = 15;

        public Schedule()
        {
        }

        public Schedule(User user)
        {
            Description = "9-to-5 work schedule";
            // Builds seven days with one default slot each. The flag passed is true for the first
            // five and false for the last two.
            for (int i = 0; i < 7; i++)
            {
                ScheduleDays.Add(new ScheduleDay(
                    new List<ScheduleTimeSlot> {new ScheduleTimeSlot(ScheduleTimeSlot.GetDefaultTimeFrom(user), ScheduleTimeSlot.GetDefaultTimeTo(user))},
                    i < 5));
            }
        }

        [FirestoreProperty]
        public string Description { get; set; }

        public Schedule DeepCopy()
        {
            // The copy gets a newly generated Id rather than this one's. Clear is a no-op on the
            // initializer's empty list.
            var deepCopySchedule = new Schedule();
            deepCopySchedule.EventDuration = EventDuration;
            deepCopySchedule.EventGapDuration = EventGapDuration;
            deepCopySchedule.Description = Description;
            deepCopySchedule.ScheduleDays.Clear();
            for (int i = 0; i < ScheduleDays.Count; i++)
            {
                deepCopySchedule.ScheduleDays.Add(ScheduleDays[i].DeepCopy());
            }
            return deepCopySchedule;
        }

        public List<TimeInterval> GetAvailabilities(DateTime date, User localUser, User remoteUser)
        {
            var results = new List<TimeInterval>();

            var datesToTestForAvailabilty = new List<DateTime>();
            // The previous and next days are also tested. For a Wednesday, these are Tuesday,
            // Wednesday and Thursday, and their results are appended in that order.
            datesToTestForAvailabilty.Add(date.AddDays(-1));
            datesToTestForAvailabilty.Add(date);
            datesToTestForAvailabilty.Add(date.AddDays(1));
            
            var eventSpan = TimeSpan.FromMinutes(EventDuration);
            var eventGapSpan = TimeSpan.FromMinutes(EventGapDuration);

            foreach (var dateToTestForAvailability in  datesToTestForAvailabilty)
            {
                // ScheduleDays is indexed by the integer value of this enum.
                int dayOfWeek = (int)ConvertDayOfWeekToStartWithMonday(dateToTestForAvailability.DayOfWeek);
                // The check runs for each of the three days. A null ScheduleDays therefore logs
                // three errors and returns an empty list.
                if (ScheduleDays == null)
                {
                    UnityEngine.Debug.LogError("Could not find any events. ScheduleDays is null");
                    continue;
                }

                // A schedule with fewer than seven days skips any weekday beyond its length.
                if (dayOfWeek >= ScheduleDays.Count)
                {
                    UnityEngine.Debug.LogError($"Could not find any events. The day of the week index:{dayOfWeek} is higher than the number of schedule days that this schedule contains:{ScheduleDays.Count}");
                    continue;
                }

                var scheduleDay = ScheduleDays[dayOfWeek];
                if (scheduleDay.IsEnabled)
                {
                    // Both the tested day and the requested date are passed, along with the merged
                    // slots.
                    results.AddRange(scheduleDay.GenerateAvailableTimes(dateToTestForAvailability, date, scheduleDay.MergedScheduleSlots, eventSpan, eventGapSpan, localUser, remoteUser));
                }
            }
            return results;
        }
        
        public void ChangeScheduleTimezone(TimeZoneInfo sourceTimeZone, TimeZoneInfo targetTimeZone)
        {
            foreach (var scheduleDay in ScheduleDays)
            {
                foreach (var scheduleTimeSlot in scheduleDay.ScheduleSlots)
                {
                    // Converts a copy of the slot to local time in the source zone. Only the two
                    // assignments below change the original slot.
                    ScheduleTimeSlot convertedToTimeZoneScheduleTimeSlot = new ScheduleTimeSlot(scheduleTimeSlot.FromTime, scheduleTimeSlot.ToTime);
                    ScheduleTimeSlot localTimeScheduleTimeSlot = convertedToTimeZoneScheduleTimeSlot.GetTimeSlotLocalTime(sourceTimeZone);
                    // Each local time is converted back to universal time, this time using the
                    // target zone.
                    scheduleTimeSlot.FromTime = DateTimeUtility.ToUniversalTime(localTimeScheduleTimeSlot.FromTime, targetTimeZone);
                    scheduleTimeSlot.ToTime = DateTimeUtility.ToUniversalTime(localTimeScheduleTimeSlot.ToTime, targetTimeZone);
                }
            }
        }
        
        public static DayOfWeekStartsWithMonday ConvertDayOfWeekToStartWithMonday(DayOfWeek dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case DayOfWeek.Monday: return DayOfWeekStartsWithMonday.Monday;
                case DayOfWeek.Tuesday: return DayOfWeekStartsWithMonday.Tuesday;
                case DayOfWeek.Wednesday: return DayOfWeekStartsWithMonday.Wednesday;
                case DayOfWeek.Thursday: return DayOfWeekStartsWithMonday.Thursday;
                case DayOfWeek.Friday: return DayOfWeekStartsWithMonday.Friday;
                case DayOfWeek.Saturday: return DayOfWeekStartsWithMonday.Saturday;
                case DayOfWeek.Sunday: return DayOfWeekStartsWithMonday.Sunday;
                // Reached only by a DayOfWeek value outside the seven named days, which logs an
                // error and falls back to Monday.
                default:
                    UnityEngine.Debug.LogError("Could not find a matchin Day of the week that starts with Monday. Returning Monday.");
                    return DayOfWeekStartsWithMonday.Monday;
            }
        }
    }
}
