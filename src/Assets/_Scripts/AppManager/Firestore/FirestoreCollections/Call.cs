/*
 * Models a scheduled call as a Firestore document and answers timing questions about it for a
 * given user. The scheduled time is the anchor: the begin time and the expiry time are both
 * derived from it by fixed minute offsets, and CanJoin combines the begin and expiry checks.
 * Before each comparison, the current time is converted through DateTimeUtility for the user, and
 * the formatting helpers render the scheduled time in that user's local time.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;
using UnityEngine;

namespace App
{
    [FirestoreData]
    public class Call : FirestoreCollection
    {
        /// <summary>
        /// With zero minutes, CanBeginDateTime equals ScheduledDateTime.
        /// </summary>
        public const int CanBeginBeforeScheduledDatetimeMinutes = 0;
        public const int ExpireAfterMinutes = 60; // 1 hour default
        
        object _expiryDateTime;

        public Call(string id) : base(id)
        {
            Id = id;
        }

        public Call(DateTime scheduledDateTime, string companyID, string callerId, string calleeId)
        {
            // Removing the dashes from the GUID leaves a 32-character hexadecimal id.
            Id = Guid.NewGuid().ToString().Replace("-", "");
            ScheduledDateTime = scheduledDateTime;
            CompanyId = companyID;
            CallerId = callerId;
            CalleeId = calleeId;
        }

        [FirestoreProperty] public DateTime ScheduledDateTime { get; set; }

        [FirestoreProperty]
        public object ExpireAt
        {
            // Reading always yields ScheduledDateTime plus 60 minutes as a boxed DateTime, so a
            // call scheduled at 10:00 expires at 11:00.
            get => ScheduledDateTime.AddMinutes(ExpireAfterMinutes);
            set => _expiryDateTime = value;
        }

        [FirestoreProperty] public string CompanyId { get; set; }

        [FirestoreProperty] public string CallerId { get; set; }

        [FirestoreProperty] public string CalleeId { get; set; }

        [FirestoreProperty] public string AgoraToken { get; set; }

        [FirestoreProperty] public bool IsRecording { get; set; }

        [FirestoreProperty] public Dictionary<string, CallParticipant> Participants { get; set; }

        public DateTime CanBeginDateTime => ScheduledDateTime.AddMinutes(CanBeginBeforeScheduledDatetimeMinutes);

        public DateTime ExpireAtDateTime => (DateTime)ExpireAt;

        public bool HasExpired(User user)
        {
            if (ExpireAt == null) {
                return false;
            }
            // The comparison is strict, so at the exact expiry instant the call has not yet
            // expired.
            return DateTimeUtility.ToUniversalTime(DateTime.Now, user) > (DateTime)ExpireAt;
        }

        /// <summary>
        /// This check is also strict: with a 10:00 schedule, CanJoin holds from just after 10:00 up
        /// to and including 11:00.
        /// </summary>
        public bool CanBegin(User user) => DateTimeUtility.ToUniversalTime(DateTime.Now, user) > CanBeginDateTime;

        public bool CanJoin(User user) => CanBegin(user) && !HasExpired(user);

        public string GetScheduledDateTimeFormatted(User user)
        {
            string t = "";
            // The difference is negative for calls still in the future, so upcoming calls also
            // take this branch, and only calls scheduled more than a day ago skip it.
            if ((DateTimeUtility.ToUniversalTime(DateTime.Now, user) - DateTimeUtility.ToUniversalTime(ScheduledDateTime, user)).TotalDays <= 1)
            {
                // The device's local date is compared with the scheduled date converted for the
                // user.
                if (DateTime.Now.Date == DateTimeUtility.ToLocalTime(ScheduledDateTime, user).Date)
                {
                    t = "Today " + DateTimeUtility.GetFormattedTime_UTCtoLocalTime(ScheduledDateTime, user);
                }
                else
                {
                    t = DateTimeUtility.GetFormattedDateTime_UTCtoLocalTime_LongNoYear(ScheduledDateTime, user);
                }
            }
            else
            {
                t = DateTimeUtility.GetFormattedDateTime_UTCtoLocalTime_LongNoYear(ScheduledDateTime, user);
            }

            return t;
        }

        public string GetScheduledDateTimeFormattedFigures(User user)
        {
            return DateTimeUtility.GetFormattedDateTime_UTCtoLocalTime(ScheduledDateTime, user);
        }
        
        public Call() {}
    }
}
