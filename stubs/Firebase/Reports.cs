// Stand-in for Firebase.Crashlytics and Firebase.Analytics (Firebase Unity SDK): reports and events are printed.
using System;
using System.Linq;
using UnityEngine;

namespace Firebase.Crashlytics
{
    public static class Crashlytics
    {
        public static void Log(string message) => Debug.Log("[Crashlytics] " + message);
        /// <summary>
        /// Unlike the Firebase SDK, which records the exception as a non-fatal report for the
        /// Crashlytics console, this stub only writes it to the Unity log.
        /// </summary>
        public static void LogException(Exception exception) => Debug.Log("[Crashlytics] exception: " + exception);
        public static void SetUserId(string identifier) => Debug.Log("[Crashlytics] user id: " + identifier);
    }
}

namespace Firebase.Analytics
{
    public sealed class Parameter
    {
        internal readonly string Name;
        internal readonly object Value;
        public Parameter(string parameterName, string parameterValue) { Name = parameterName; Value = parameterValue; }
        public Parameter(string parameterName, long parameterValue) { Name = parameterName; Value = parameterValue; }
        public Parameter(string parameterName, double parameterValue) { Name = parameterName; Value = parameterValue; }
    }

    public static class FirebaseAnalytics
    {

        public static void LogEvent(string name) => Debug.Log("[Analytics] " + name);
        public static void LogEvent(string name, string parameterName, string parameterValue) => LogEvent(name, new Parameter(parameterName, parameterValue));
        public static void LogEvent(string name, string parameterName, long parameterValue) => LogEvent(name, new Parameter(parameterName, parameterValue));
        public static void LogEvent(string name, string parameterName, int parameterValue) => LogEvent(name, new Parameter(parameterName, parameterValue));
        public static void LogEvent(string name, string parameterName, double parameterValue) => LogEvent(name, new Parameter(parameterName, parameterValue));
        public static void LogEvent(string name, params Parameter[] parameters) =>
            Debug.Log("[Analytics] " + name + " " + string.Join(", ", parameters.Select(p => p.Name + "=" + p.Value)));
        public static void SetUserId(string userId) => Debug.Log("[Analytics] user id: " + userId);
    }
}
