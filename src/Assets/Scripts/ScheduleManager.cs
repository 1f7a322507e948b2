/*
 * Stores a day's availability as time slots with an enabled flag, in Firestore-mapped classes, and
 * turns those slots into bookable call times. ScheduleDay merges overlapping slots. Its
 * GenerateAvailableTimes converts UTC slots into the local user's time, moves them onto a target
 * date and cuts them into call-length steps separated by a gap. It returns the steps that are not
 * in the past as UTC TimeIntervals. ScheduleTimeSlot holds a from/to pair with helpers that
 * convert it to local time, and its default span runs from 9:00 to 17:00 in the user's local time.
 */
using Firebase.Firestore;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    [FirestoreData]
    public class ScheduleDay
    {
        /// <summary>
        /// Firestore builds the object through this parameterless constructor when it reads a
        /// document.
        /// </summary>
        public ScheduleDay() { }

        public ScheduleDay(List<ScheduleTimeSlot> scheduleTimeslots, bool isEnabled)
        {
            ScheduleSlots = scheduleTimeslots;
            IsEnabled = isEnabled;
        }

        [FirestoreProperty]
        public List<ScheduleTimeSlot> ScheduleSlots { get; set; } = new();

        [FirestoreProperty]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Computed anew on each read and not stored, since it carries no FirestoreProperty.
        /// </summary>
        public List<ScheduleTimeSlot> MergedScheduleSlots => GetMergedTimeslots(ScheduleSlots);

        public ScheduleDay DeepCopy()
        {
            // Each slot is copied on its own, so edits to the copy's list or slots leave this day
            // untouched.
            ScheduleDay newScheduleDay = new ScheduleDay();
            newScheduleDay.IsEnabled = this.IsEnabled;
            newScheduleDay.ScheduleSlots.Clear();

            for (int i = 0; i < ScheduleSlots.Count; i++)
            {
                newScheduleDay.ScheduleSlots.Add(ScheduleSlots[i].DeepCopy());
            }

            return newScheduleDay;
        }

        private List<ScheduleTimeSlot> GetMergedTimeslots(List<ScheduleTimeSlot> intervals)
        {
            if (intervals == null || intervals.Count == 0)
            {
                // The same reference, or null, comes back here instead of a new list.
                return intervals;
            }

            // Sort the timeslots by start time
            intervals = new List<ScheduleTimeSlot>(intervals);
            // Sorting a copy leaves the order of the stored ScheduleSlots unchanged.
            intervals.Sort((x, y) => x.FromTime.CompareTo(y.FromTime));

            List<ScheduleTimeSlot> merged = new List<ScheduleTimeSlot>();
            // The first slot is copied so that stretching ToTime never alters a stored slot. The
            // loop meets that first slot again, which leaves current unchanged as long as it
            // starts no later than it ends.
            ScheduleTimeSlot current = intervals[0].DeepCopy();

            foreach (var interval in intervals)
            {
                // A slot that starts at or before the current end, including exactly at it, only
                // stretches the end: 9-11, 10-12, 12-13 and 14-15 merge into 9-13 and 14-15.
                if (interval.FromTime <= current.ToTime)          // Overlapping or touching intervals
                {
                    current.ToTime = interval.ToTime > current.ToTime ? interval.ToTime : current.ToTime;
                }
                else
                {
                    merged.Add(current);
                    current = interval.DeepCopy();
                }
            }

            // Append the last interval
            merged.Add(current);

            return merged;
        }

        /// <summary>
        /// The slot list passed in is sorted in place, so the caller sees its order change. The
        /// result is ordered by start time in the local user's zone.
        /// </summary>
        public List<TimeInterval> GenerateAvailableTimes(DateTime targetDate, DateTime selectedDate, List<ScheduleTimeSlot> availableTimeSlotsUTC,
                                                         TimeSpan callLength, TimeSpan gapBetweenCalls, User localUser, User remoteUser)
        {
            List<TimeInterval> availableTimes = new();

            if (availableTimeSlotsUTC == null || availableTimeSlotsUTC.Count == 0)
            {
                return availableTimes;
            }

            // Sort the availableTimeSlots by start time
            availableTimeSlotsUTC.Sort((x, y) => x.FromTime.CompareTo(y.FromTime));

            foreach (var interval in availableTimeSlotsUTC)
            {
                // Each UTC slot is first expressed in the local user's time zone.
                ScheduleTimeSlot intervalScheduleTimeSlot = interval.GetTimeSlotLocalTime(localUser);

                // Strip the interval's day to just the time, so that the day matches the selected day.
                ScheduleTimeSlot strippedIntervalScheduleTimeSlot = new ScheduleTimeSlot(intervalScheduleTimeSlot.FromTime, intervalScheduleTimeSlot.ToTime);
                strippedIntervalScheduleTimeSlot.FromTime = targetDate.Date.Add(intervalScheduleTimeSlot.FromTime.TimeOfDay);
                strippedIntervalScheduleTimeSlot.ToTime = targetDate.Date.Add(intervalScheduleTimeSlot.ToTime.TimeOfDay);

                // A local date on the 1st or 3rd is taken as one day before or after the 2nd, the
                // base day that GetDefaultTimeFrom uses. A slot that crossed midnight during
                // conversion therefore keeps that one-day offset from targetDate.
                if (intervalScheduleTimeSlot.FromTime.Date.Day == 1)
                    strippedIntervalScheduleTimeSlot.FromTime = strippedIntervalScheduleTimeSlot.FromTime.AddDays(-1);
                if (intervalScheduleTimeSlot.FromTime.Date.Day == 3)
                    strippedIntervalScheduleTimeSlot.FromTime = strippedIntervalScheduleTimeSlot.FromTime.AddDays(1);

                if (intervalScheduleTimeSlot.ToTime.Date.Day == 1)
                    strippedIntervalScheduleTimeSlot.ToTime = strippedIntervalScheduleTimeSlot.ToTime.AddDays(-1);
                if (intervalScheduleTimeSlot.ToTime.Date.Day == 3)
                    strippedIntervalScheduleTimeSlot.ToTime = strippedIntervalScheduleTimeSlot.ToTime.AddDays(1);

                // The current time in the local user's zone, reached through UTC and recomputed
                // for each slot.
                var currentDateTimeLocal = DateTimeUtility.ToLocalTime(DateTimeUtility.ToUniversalTime(DateTime.Now, localUser), localUser);

                // A slot must hold one call plus the gap. A 60-minute slot with 60-minute calls
                // and a 15-minute gap yields nothing.
                if (strippedIntervalScheduleTimeSlot.ToTime - strippedIntervalScheduleTimeSlot.FromTime >= (callLength + gapBetweenCalls))  // check if this interval can fit at least one call in
                {
                    DateTime currentCallSlotStart = strippedIntervalScheduleTimeSlot.FromTime;
                    DateTime currentCallSlotEnd = currentCallSlotStart + callLength;

                    // For a slot from 9:00 to 12:00 with 45-minute calls and 15-minute gaps, calls
                    // start at 9:00, 10:00 and 11:00. A 12:00 start would end at 12:45, past the
                    // slot, so the loop stops.
                    while (currentCallSlotEnd <= strippedIntervalScheduleTimeSlot.ToTime)
                    {
                        // Only the day of the month is compared with selectedDate, so calls
                        // shifted onto the day before or after are dropped, as are calls that
                        // start before now.
                        if (currentCallSlotStart.Date.Day == selectedDate.Date.Day && currentCallSlotStart >= currentDateTimeLocal)  // check if the actual day matches with the selected day and is not in the past
                        {
                            // Convert and strip back to the target day
                            DateTime startOnTargetDate = targetDate.Date.Add(currentCallSlotStart.TimeOfDay);
                            // Moving the start back onto targetDate undoes the one-day shift, and
                            // the end keeps the call length; both are then converted to UTC.
                            DateTime endOnTargetDate = startOnTargetDate + (currentCallSlotEnd - currentCallSlotStart);
                            availableTimes.Add(new TimeInterval(DateTimeUtility.ToUniversalTime(startOnTargetDate, localUser), DateTimeUtility.ToUniversalTime(endOnTargetDate, localUser)));
                        }

                        currentCallSlotStart = currentCallSlotStart + callLength + gapBetweenCalls;
                        currentCallSlotEnd = currentCallSlotStart + callLength;
                    }

                }
            }

            // Sort within the local time
            availableTimes.Sort((x, y) => DateTimeUtility.ToLocalTime(x.Start, localUser).CompareTo(DateTimeUtility.ToLocalTime(y.Start, localUser)));

            return availableTimes;
        }
    }

    /// <summary>
    /// A plain start/end pair, which GenerateAvailableTimes fills with UTC values.
    /// </summary>
    public class TimeInterval
    {
        public DateTime Start;
        public DateTime End;

        public TimeInterval(DateTime startTime, DateTime endTime)
        {
            Start = startTime;
            End = endTime;
        }
    }

    [FirestoreData]
    public class ScheduleTimeSlot
    {
        public ScheduleTimeSlot() { }

        public ScheduleTimeSlot(DateTime fromTime, DateTime toTime)
        {
            FromTime = fromTime;
            ToTime = toTime;
        }

        [FirestoreProperty]
        public DateTime FromTime { get; set; }
        [FirestoreProperty]
        public DateTime ToTime { get; set; }

        /// <summary>
        /// DateTime is a value type, so the copy shares nothing with this slot.
        /// </summary>
        public ScheduleTimeSlot DeepCopy()
        {
            return new ScheduleTimeSlot() { FromTime = this.FromTime, ToTime = this.ToTime };
        }

        /// <summary>
        /// Converts both ends with the user's zone and keeps their dates, unlike the targetDate
        /// overload.
        /// </summary>
        public ScheduleTimeSlot GetTimeSlotLocalTime(User user)
        {
            return new ScheduleTimeSlot()
            {
                FromTime = DateTimeUtility.ToLocalTime(FromTime, user),
                ToTime = DateTimeUtility.ToLocalTime(ToTime, user),
            };
        }

        public ScheduleTimeSlot GetTimeSlotLocalTime(TimeZoneInfo timeZoneInfo)
        {
            return new ScheduleTimeSlot()
            {
                FromTime = DateTimeUtility.ToLocalTime(FromTime, timeZoneInfo),
                ToTime = DateTimeUtility.ToLocalTime(ToTime, timeZoneInfo),
            };
        }

        public ScheduleTimeSlot GetTimeSlotLocalTime(User user, DateTime targetDate)
        {
            ScheduleTimeSlot strippedScheduleTimeSlot = new ScheduleTimeSlot();

            // Only the time of day is kept; it is placed on targetDate and marked as UTC before
            // conversion.
            var strippedFromTimeUtc = targetDate.Date.Add(FromTime.TimeOfDay);
            strippedFromTimeUtc = DateTime.SpecifyKind(strippedFromTimeUtc, DateTimeKind.Utc);
            strippedScheduleTimeSlot.FromTime = DateTimeUtility.ToLocalTime(strippedFromTimeUtc, user);
            // After conversion the result goes back onto targetDate. For a user at UTC+2, 23:00
            // UTC becomes 01:00 on targetDate, not on the following day.
            strippedScheduleTimeSlot.FromTime = targetDate.Date.Add(strippedScheduleTimeSlot.FromTime.TimeOfDay);

            var strippedToTimeUtc = targetDate.Date.Add(ToTime.TimeOfDay);
            strippedToTimeUtc = DateTime.SpecifyKind(strippedToTimeUtc, DateTimeKind.Utc);
            strippedScheduleTimeSlot.ToTime = DateTimeUtility.ToLocalTime(strippedToTimeUtc, user);
            strippedScheduleTimeSlot.ToTime = targetDate.Date.Add(strippedScheduleTimeSlot.ToTime.TimeOfDay);

            return strippedScheduleTimeSlot;
        }

        /// <summary>
        /// 9:00 on the fixed reference day in the user's local time, returned as UTC;
        /// GetDefaultTimeTo does the same for 17:00.
        /// </summary>
        public static DateTime GetDefaultTimeFrom(User user)
        {
            return DateTimeUtility.ToUniversalTime(new DateTime(2023, 1, 2, 9, 0, 0), user);
        }

        public static DateTime GetDefaultTimeTo(User user)
        {
            return DateTimeUtility.ToUniversalTime(new DateTime(2023, 1, 2, 17, 0, 0), user);
        }
    }
}
