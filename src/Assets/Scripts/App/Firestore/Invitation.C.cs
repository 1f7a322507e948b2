/*
 * Models an invitation document stored in Firestore: who sent it, the invitee's details and role,
 * a temporary password, and flags for how the invite link is built. The expiry and resend checks
 * both measure from the base class's timestamp for the given user. They compare it against the
 * current time, converted with DateTimeUtility.ToUniversalTime for that same user.
 */
using System;
using Firebase.Firestore;
using TimeZoneConverter;

namespace App
{
    [FirestoreData]
    public class Invitation: FirestoreCollection
    {
        public Invitation()
        {
        }
        
        /// <summary>
        /// Used when only the document id is known; the id goes to the base constructor and is also
        /// assigned to Id here.
        /// </summary>
        public Invitation(string id): base(id) {
            this.Id = id;
        }
        
        /// <summary>
        /// Builds a new outgoing invitation. The invitee defaults to a regular salesperson, and
        /// each call generates a fresh 12-character alphanumeric temporary password. Both link
        /// flags are switched on.
        /// </summary>
        public Invitation(string inviterId, string inviterCompanyId, string inviteeEmail, string inviteeFirstName = null, string inviteeLastName = null, PhoneNumber inviteePhoneNumber = null, User.UserTypes inviteeUserType = User.UserTypes.Salesperson, User.UserRoles inviteeUserRole = User.UserRoles.Regular) {
            this.InviterId = inviterId;
            this.InviterCompanyId = inviterCompanyId;
            this.InviteeEmail = inviteeEmail;
            this.InviteeFirstName = inviteeFirstName;
            this.InviteeLastName = inviteeLastName;
            this.InviteePhoneNumber = inviteePhoneNumber;
            this.InviteeUserType = inviteeUserType;
            this.InviteeUserRole = inviteeUserRole;
            this.TemporaryPassword = Security.GenerateRandomAlphaNumericStr(12);
            this.UseBranchLink = true;
            this.UseJWT = true;
        }

        [FirestoreProperty]
        public string Token { get; set; }

        [FirestoreProperty]
        public string InviterId { get; set; }

        [FirestoreProperty]
        public string InviterCompanyId { get; set; }

        [FirestoreProperty]
        public string InviteeEmail { get; set; }

        [FirestoreProperty]
        public string InviteeFirstName { get; set; }

        [FirestoreProperty]
        public string InviteeLastName { get; set; }

        [FirestoreProperty]
        public PhoneNumber InviteePhoneNumber { get; set; }

        [FirestoreProperty]
        public string TemporaryPassword { get; set; }

        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<User.UserTypes>))]
        public User.UserTypes InviteeUserType { get; set; }

        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<User.UserRoles>))]
        public User.UserRoles InviteeUserRole { get; set; }

        /// <summary>
        /// Lifetime in minutes, counted from the timestamp; the default 43200 equals 30 days (43200
        /// / 60 / 24).
        /// </summary>
        [FirestoreProperty]
        public int ExpireAfterMinutes { get; set; } = 43200;

        [FirestoreProperty]
        public bool Accepted { get; set; }

        [FirestoreProperty]
        public bool UseBranchLink { get; set; }
        
        [FirestoreProperty]
        public bool UseJWT { get; set; } = true;

        [FirestoreProperty]
        public DateTime AcceptedAt { get; set; }

        [FirestoreProperty]
        public DateTime LastRedeemedAt { get; set; }

        private static readonly float _canBeResentIn = 1f; // in minutes

        public DateTime ExpireAtDateTime(User user)
        {
            return (DateTime)ExpireAt(user);
        }
        
        /// <summary>
        /// Returns the expiry, the timestamp plus ExpireAfterMinutes, as a boxed DateTime that
        /// callers cast back.
        /// </summary>
        private object ExpireAt(User user) {
            return GetTimestampDateTime(user).AddMinutes(this.ExpireAfterMinutes);
        }
        
        public bool HasExpired(User user) {
            return ExpireAt(user) != null && DateTimeUtility.ToUniversalTime(DateTime.Now, user) > (DateTime)ExpireAt(user);
        }
        
        /// <summary>
        /// True once more than _canBeResentIn minutes have passed since the timestamp. With a
        /// timestamp of 10:00, a check at 10:00:30 gives false and one at 10:01:30 gives true.
        /// </summary>
        public bool CanBeResend(User user) {
            return DateTimeUtility.ToUniversalTime(DateTime.Now, user) > GetTimestampDateTime(user).AddMinutes(_canBeResentIn);
        }
    }
}
