/*
 * Logs the device model to Crashlytics, then records a non-fatal exception so that the
 * critical-temperature report shows up as an issue.
 */
using System;
using UnityEngine;

namespace Crashlytics
{
    public class CrashlyticsLogger : MonoBehaviour
    {
        public void CreateCriticalTemperatureReport()
        {
            Firebase.Crashlytics.Crashlytics.Log("Device thermal state: Critical (" + SystemInfo.deviceModel + ")");
            Firebase.Crashlytics.Crashlytics.LogException(new Exception("Critical device temperature"));
        }
    }
}
