/*
 * Defines a Firestore document for a scheduled activity that links company, customer, salesperson,
 * project and call ids, with checks for expiry and lateness. ExpireAt is recomputed from Type,
 * IsCompleted and ScheduledDateTime on every read, so the value written to Firestore follows the
 * document's current state. ExpireAtDateTime and HasExpired both build on that value.
 */
using System;
using Firebase.Firestore;
using UnityEngine;

namespace App
{
    [FirestoreData]
    public class Activity : FirestoreCollection
    {
        public const int ExpireAfterDays = 30;

        object _expiryDateTime;

        public Activity()
        {
        }

        public Activity(string name, ActivityTypes type, string companyID, string customerID,string salespersonID, string projectID, string callId, DateTime date)
        {
            // A new Guid with its dashes removed gives a 32-character hex id.
            this.Id = Guid.NewGuid().ToString().Replace("-", "");
            ScheduledDateTime = date;
            CompanyId = companyID;
            CustomerId = customerID;
            SalespersonId = salespersonID;
            ProjectId = projectID;
            Type = type;
            IsCompleted = false;
            Name = name;
            CallId = callId;

        }

        [FirestoreProperty] public string Name { get; set; }

        [FirestoreProperty] public DateTime ScheduledDateTime { get; set; }

        [FirestoreProperty]
        public object ExpireAt
        {
            // Scheduled calls expire Call.ExpireAfterMinutes after their start. Other activities
            // get an expiry only once completed: one scheduled on day D expires on day D plus 30.
            // An incomplete non-call activity yields null.
            get => Type == ActivityTypes.CALLSCHEDULED ? ScheduledDateTime.AddMinutes(Call.ExpireAfterMinutes) : IsCompleted ? ScheduledDateTime.AddDays(ExpireAfterDays) : null;
            set => _expiryDateTime = value;
        }

        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<ActivityTypes>))]
        public ActivityTypes Type { get; set; }

        [FirestoreProperty] public bool IsCompleted { get; set; }

        [FirestoreProperty] public string CustomerId { get; set; }

        [FirestoreProperty] public string ProjectId { get; set; }
        
        [FirestoreProperty] public string CompanyId { get; set; }

        [FirestoreProperty] public string SalespersonId { get; set; }

        [FirestoreProperty] public string CallId { get; set; }

        /// <summary>
        /// Unboxing a null ExpireAt throws here, so callers check ExpireAt first.
        /// </summary>
        public DateTime ExpireAtDateTime => (DateTime)ExpireAt;

        /// <summary>
        /// A null expiry never counts as expired.
        /// </summary>
        public bool HasExpired(User user) => (ExpireAt != null) && (DateTimeUtility.ToUniversalTime(DateTime.Now, user) > (DateTime)ExpireAt);

        /// <summary>
        /// Completed activities are never late; otherwise the current UTC time is compared with the
        /// scheduled time after DateTimeUtility.AsUtc.
        /// </summary>
        public bool IsLate() => !IsCompleted && DateTime.UtcNow > DateTimeUtility.AsUtc(ScheduledDateTime);
    }
}
