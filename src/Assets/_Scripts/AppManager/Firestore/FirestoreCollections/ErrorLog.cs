/*
 * Defines a Firestore error report holding a message, user id, app state name and a snapshot of
 * the runtime environment. CreateFromContext takes the caller-supplied fields and, at the moment
 * of the call, reads uptime, app version, platform, device model, operating system and network
 * reachability from Unity.
 */
using System;
using Firebase.Firestore;
using UnityEngine;

namespace App
{
    [FirestoreData]
    public class ErrorLog : FirestoreCollection
    {
        public enum ApplicationTypes
        {
            Desktop, Mobile
        }

        public ErrorLog()
        {
        }
        
        [FirestoreProperty]
        public string UserId { get; set; }
        
        [FirestoreProperty]
        public double UptimeSeconds { get; set; }
        
        [FirestoreProperty(ConverterType = typeof(FirestoreEnumNameConverter<ApplicationTypes>))]
        public ApplicationTypes ApplicationType { get; set; }

        [FirestoreProperty]
        public string StateName { get; set; }
        
        [FirestoreProperty]
        public string AppVersion { get; set; }

        [FirestoreProperty]
        public string Platform { get; set; }

        [FirestoreProperty]
        public string OperatingSystem { get; set; }

        [FirestoreProperty]
        public string NetworkReachability { get; set; }

        [FirestoreProperty]
        public string DeviceModel { get; set; }

        [FirestoreProperty]
        public string RawMessage { get; set; }
        
        public static ErrorLog CreateFromContext(string rawMessage, string userId, bool isDesktop, string stateName)
        {
            // A null message becomes an empty string. UptimeSeconds is Time.realtimeSinceStartup,
            // the seconds since the app started. Unity enum values are saved through ToString, so
            // platform and reachability are stored as names such as ReachableViaLocalAreaNetwork.
            return new()
            {
                RawMessage = rawMessage ?? String.Empty,
                UserId = userId,
                StateName = stateName,
                UptimeSeconds = Time.realtimeSinceStartup,
                ApplicationType = isDesktop ? ApplicationTypes.Desktop : ApplicationTypes.Mobile,
                AppVersion = Application.version,
                Platform = Application.platform.ToString(),
                DeviceModel = SystemInfo.deviceModel,
                OperatingSystem = SystemInfo.operatingSystem,
                NetworkReachability = Application.internetReachability.ToString()
            };
        }
    }
}
