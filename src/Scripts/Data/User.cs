/*
 * Holds a user's Firestore record and the display and time-zone values derived from it. The record
 * covers identity, role and type, contact details, per-company profiles, schedules and unread
 * counters. The constructor taking a Firebase user id makes that id the document Id and, for
 * salespeople, installs a default schedule. Role and type are stored by enum name through a
 * converter, so renaming enum members changes what is read and written. Profiles are keyed by
 * company and user type, which allows one profile per pair.
 */
using System;
using System.Collections.Generic;
using Firebase.Firestore;
using Newtonsoft.Json;
using UnityEngine;
using System.Linq;

namespace App
{
    [FirestoreData]
    public class User : FirestoreCollection
    {
        /// <summary>
        /// Used both as the initial JobTitle and as the fallback in JobTitleOrDefault when the
        /// stored title is blank.
        /// </summary>
        private const string DefaultJobTitle = "Sales Representative";

        [FirestoreProperty]
        public string CompanyId { get; set; }

        [FirestoreProperty]
        public string FirebaseUserId { get; set; }

        [FirestoreProperty]
        public string AssociatedUserId { get; set; }

        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<UserRoles>))]
        public UserRoles UserRole { get; set; }

        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<UserTypes>))]
        public UserTypes UserType { get; set; }

        [FirestoreProperty]
        public string FirstName { get; set; }

        [FirestoreProperty]
        public string LastName { get; set; }
        
        [FirestoreProperty]
        public bool HasSetPassword { get; set; }

        [FirestoreProperty]
        public PhoneNumber PhoneNumber { get; set; }
        
        [FirestoreProperty]
        public string Email { get; set; }
        
        [FirestoreProperty]
        public string TemporaryPassword { get; set; }
        
        /// <summary>
        /// Keys have the form companyId_userType and are built in AddNewProfile.
        /// </summary>
        [FirestoreProperty]
        public Dictionary<string, UserProfile> UserProfiles { get; set; } = new Dictionary<string, UserProfile>();

        [FirestoreProperty]
        public int UnreadMessages { get; set; }

        [FirestoreProperty]
        public int UnreadOthers { get; set; }
        
        [FirestoreProperty]
        public bool WatchMeasurementTutorial { get; set; }

        [FirestoreProperty]
        public bool IsAllowedAudioRecording { get; set; }

        /// <summary>
        /// The backing field keeps the stored value, while the getter may substitute the device's
        /// zone.
        /// </summary>
        private string _timeZoneId;
        [FirestoreProperty]
        public string TimeZoneId
        {
            get
            {
                // Null, empty or the literal "Local" all mean following the device's zone,
                // returned as an IANA id; a Windows-style local id is converted first.
                if (string.IsNullOrEmpty(_timeZoneId) || _timeZoneId == "Local")
                {
                    return TimeZoneInfo.Local.HasIanaId ? TimeZoneInfo.Local.Id : TimeZoneConverter.TZConvert.WindowsToIana(TimeZoneInfo.Local.Id);
                }

                return _timeZoneId;
            }
            set { _timeZoneId = value; }
        }

        public TimeZoneInfo TimeZone
        {
            get
            {
                // An unknown or malformed id falls back to the device's zone after logging a
                // warning, rather than throwing to callers.
                try
                {
                    return TimeZoneConverter.TZConvert.GetTimeZoneInfo(TimeZoneId);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("Error while finding timezone with id: " + TimeZoneId + ". Error: " + ex);
                    return TimeZoneInfo.Local;
                }
            }
        }

        [FirestoreProperty]
        public Schedule ActiveSchedule { get; set; }

        [FirestoreProperty]
        public AvatarIcon AvatarIcon { get; set; }

        [FirestoreProperty]
        public string JobTitle { get; set; } = DefaultJobTitle;

        [FirestoreProperty]
        public List<Schedule> AvailableSchedules { get; set; } = new List<Schedule>();

        /// <summary>
        /// Parameterless constructor is used when Firestore deserializes a document.
        /// </summary>
        public User()
        {
        }
        
        public User(string id)
            : base(id)
        {
            Id = id;
        }

        /// <summary>
        /// SetDefaultScheduleIfSalesperson runs last because it reads UserType, which must already
        /// be assigned.
        /// </summary>
        public User(string FirebaseUserID, string email, UserTypes userType, UserRoles userRole, string companyId)
            : base(FirebaseUserID)
        {
            Id = FirebaseUserID;
            FirebaseUserId = FirebaseUserID;
            Email = email;
            UserType = userType;
            UserRole = userRole;
            CompanyId = companyId;
            IsArchived = false;
            SetDefaultScheduleIfSalesperson(this);
        }
        
        /// <summary>
        /// The phone number only needs to be non-null, whereas both names must be non-empty.
        /// </summary>
        public bool HasRequiredPersonalInformation => !string.IsNullOrEmpty(FirstName) && !string.IsNullOrEmpty(LastName) && PhoneNumber != null;

        public int ActiveScheduleIndex
        {
            get
            {
                // A result of -1 means either no active schedule or one whose Id is missing from
                // AvailableSchedules, since FindIndex also returns -1.
                if (ActiveSchedule == null) return -1;
                return AvailableSchedules.FindIndex(schedule => schedule.Id == ActiveSchedule.Id);
            }
        }
        
        /// <summary>
        /// Blank parts are dropped and the rest trimmed; for example, " Ann " and null give "Ann",
        /// leaving no stray spaces.
        /// </summary>
        public string FullName => string.Join(" ", new[] {FirstName, LastName}.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s=> s.Trim()));
        
        public string FullNameOrEmail
        {
            get
            {
                var fullName = FullName;
                // Falls back to Email when both name parts are blank.
                return string.IsNullOrWhiteSpace(fullName) ? Email : fullName;
            }
        }

        public string JobTitleOrDefault
        {
            get
            {
                string jobTitle = JobTitle;
                return string.IsNullOrWhiteSpace(jobTitle) ? DefaultJobTitle : jobTitle;
            }
        }
        
        /// <summary>
        /// Checks this instance's UserType rather than the argument's, and replaces any existing
        /// schedules with a single default built from the given user.
        /// </summary>
        public void SetDefaultScheduleIfSalesperson(User user)
        {
            if (UserType == UserTypes.Salesperson)
            {
                var defaultSchedule = new Schedule(user);
                ActiveSchedule = defaultSchedule;
                AvailableSchedules.Clear();
                AvailableSchedules.Add(defaultSchedule);
            }
        }

        public void AddNewProfile(string profileId, string companyId, string associatedUserId, UserTypes userType, UserRoles userRole)
        {
            UserProfile userProfile = new UserProfile()
            {
                ProfileId = profileId,
                CompanyId = companyId,
                AssociatedUserId = associatedUserId,
                UserType = userType,
                UserRole =  userRole
            };
            // Dictionary.Add throws if a profile for the same company and user type already
            // exists.
            UserProfiles.Add($"{companyId}_{userType}", userProfile);
        }

        /// <summary>
        /// Looks up a public property by name through reflection; an unknown name makes GetProperty
        /// return null so the call fails, and a mismatched T throws on the cast.
        /// </summary>
        public T Get<T>(string propertyName) => (T)GetType().GetProperty(propertyName).GetValue(this);

        public void AddNewProfile(User user)
        {
            // Copies company, associated user, type and role from another user, whose Id becomes
            // the ProfileId.
            AddNewProfile(user.Id, user.CompanyId, user.AssociatedUserId, user.UserType, user.UserRole);
        }
        
        public enum UserTypes
        {
            Salesperson, Customer
        }

        public enum UserRoles
        {
            Regular, Admin
        }
    }
}
