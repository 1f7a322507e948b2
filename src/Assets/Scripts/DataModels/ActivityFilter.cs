/*
 * Holds the settings for filtering a list of activities and returns the ones that pass.
 * ApplyFilter first lets an activity in if any enabled status flag matches it: completed, not
 * completed, or late. It then drops the activity if it has expired for the given user, belongs to
 * another customer, or is scheduled outside the optional date range. The copy constructor copies
 * every setting, so editing the copy leaves the source's flags and dates unchanged.
 */
using System;
using System.Collections.Generic;

namespace App
{
    public class ActivityFilter
    {
        public User Customer;
        public bool Completed = false;
        public bool Uncompleted = true;
        public bool Late = true;

        public DateTime? FromDate;
        public DateTime? ToDate;

        public ActivityFilter()
        {

        }

        public ActivityFilter(ActivityFilter filter)
        {
            Customer = filter.Customer;  
            Completed = filter.Completed;
            Uncompleted = filter.Uncompleted;
            Late = filter.Late;
            FromDate = filter.FromDate;
            ToDate = filter.ToDate;
        }

        public List<Activity> ApplyFilter(List<Activity> activities, User user)
        {
            var filteredActivities = new List<Activity>();

            // A null input gives an empty list, never null.
            if (activities == null)
            {
                return filteredActivities;
            }

            foreach (var activity in activities)
            {
                // The status flags are ORed. With the defaults (Completed false, Uncompleted and
                // Late true), an uncompleted activity passes, and a completed one passes only if
                // IsLate returns true.
                var isLate = Late && activity.IsLate();
                var isCompleted = Completed && activity.IsCompleted;
                var isUncompleted = Uncompleted && !activity.IsCompleted;

                var passFilter = isCompleted || isUncompleted || isLate;

                // The checks below can only clear passFilter, so each one overrides the status
                // result.
                if (activity.HasExpired(user))
                {
                    passFilter = false;
                }

                if (Customer != null && activity.CustomerId != Customer.Id)
                {
                    passFilter = false;
                } 

                // A null date leaves that end of the range open. Both bounds are inclusive, since
                // only strictly earlier or later times are dropped.
                if (FromDate != null && activity.ScheduledDateTime < FromDate)
                {
                    passFilter = false;
                }

                if (ToDate != null && activity.ScheduledDateTime > ToDate)
                {
                    passFilter = false;
                }

                if (passFilter)
                {
                    filteredActivities.Add(activity);
                }
            }

            return filteredActivities;
        }
    }
}
