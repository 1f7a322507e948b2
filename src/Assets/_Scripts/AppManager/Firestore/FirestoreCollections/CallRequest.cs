/*
 * Defines a Firestore document for a call request from a caller to a callee within a company,
 * optionally tied to a project, with Accepted and Dismissed flags. ExpireAt is computed from the
 * clock on each read, so the stored value lands five minutes after the document is serialized.
 */
using System;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class CallRequest : FirestoreCollection
    {
        public const int CallRequestDuration = 10;
        public const int ExpireAfterMinutes = 5;

        object _expiryDateTime;

        public CallRequest()
        {
        }

        public CallRequest(string id) : base(id)
        {
            Id = id;
        }

        public CallRequest(string companyID, string callerId, string calleeId, string callerFullName, string projectId = null)
        {
            Id = Guid.NewGuid().ToString().Replace("-", "");
            CompanyId = companyID;
            CallerId = callerId;
            CalleeId = calleeId;
            CallerFullName = callerFullName;
            ProjectId = projectId;
        }

        [FirestoreProperty]
        public object ExpireAt
        {
            // Each read returns a fresh time: a write at 12:00 UTC stores 12:05, and a later read
            // gives a later value.
            get => DateTime.UtcNow.AddMinutes(ExpireAfterMinutes);
            set => _expiryDateTime = value;
        }

        [FirestoreProperty] public string CompanyId { get; set; }

        [FirestoreProperty] public string CallerId { get; set; }

        [FirestoreProperty] public string CalleeId { get; set; }

        [FirestoreProperty] public string CallerFullName { get; set; }

        [FirestoreProperty] public string ProjectId { get; set; }

        [FirestoreProperty] public bool Accepted { get; set; }

        [FirestoreProperty] public bool Dismissed { get; set; }

        public DateTime ExpireAtDateTime => (DateTime)ExpireAt;
    }
}
