/*
 * Common base for Firestore documents. It has a hex Id that is generated when the object is built,
 * an archive flag, and a Timestamp. The Timestamp may hold a Firestore Timestamp, a DateTime or
 * nothing. GetTimestampDateTime turns whichever is present into a DateTime.
 */
using System;
using Firebase.Firestore;

namespace App
{
    [FirestoreData]
    public class FirestoreDataModel
    {
        [FirestoreProperty]
        public string Id { get; set; }
        [FirestoreProperty]
        public object Timestamp { get; set; }
        [FirestoreProperty]
        public bool IsArchived { get; set; }

        public DateTime GetTimestampDateTime(User user)
        {
            // If the Timestamp is missing, the current time is passed through DateTimeUtility for
            // the user.
            if (Timestamp == null) return DateTimeUtility.ToUniversalTime(DateTime.Now, user);
            
            // Exact type match on the boxed value. Other types, such as a FieldValue sentinel,
            // reach the same current-time fallback below.
            if (Timestamp.GetType() == typeof(Timestamp))
            {
                return ((Timestamp) Timestamp).ToDateTime();
            }

            if (Timestamp.GetType() == typeof(DateTime))
            {
                return (DateTime) Timestamp;
            }

            return DateTimeUtility.ToUniversalTime(DateTime.Now, user);
        }

        public void GenerateId()
        {
            // Guid.ToString yields 36 characters; dropping the four hyphens leaves 32.
            Id = Guid.NewGuid().ToString().Replace("-", "");
        }

        public FirestoreDataModel()
        {
            GenerateId();
        }

        public FirestoreDataModel(string id)
        {
            Id = id;
        }
    }
}
