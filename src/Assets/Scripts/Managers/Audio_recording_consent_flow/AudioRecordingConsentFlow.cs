/*
 * Decides whether audio may be recorded and reports the answer through a callback. The company
 * switch is checked first: with call summaries off, the answer is false without asking. A user who
 * already agreed gets true at once. Anyone else sees a popup, where declining gives false and
 * allowing stores the consent on the user before giving true.
 */
using System;
using UnityEngine;

namespace App
{
    public static class AudioRecordingConsentFlow
    {
        const string DeclineButtonText = "No, thanks";
        const string AllowButtonText = "Allow";

        public static void Resolve(User user, Company company, ConfirmationPopup popup, Action<bool> onResolved)
        {
            if (!company.IsCallSummaryEnabled)
            {
                onResolved(false);
                return;
            }

            if (user.IsAllowedAudioRecording)
            {
                onResolved(true);
                return;
            }

            popup.Display(
                cancelButtonOutline: true, confirmButtonOutline: false,
                cancelButtonText: DeclineButtonText, confirmButtonText: AllowButtonText,
                onCancelButtonClicked: () => onResolved(false),
                onConfirmButtonClicked: () => SaveAllowedAndResolve(user, onResolved),
                showBackButton: false);
        }

        static void SaveAllowedAndResolve(User user, Action<bool> onResolved)
        {
            // Set before the save starts, so the user object holds the consent whichever save
            // callback fires, including the error one.
            user.IsAllowedAudioRecording = true;

            // Hand off regardless so the user is never stuck on a failed save; resolve only once.
            bool isResolved = false;
            user.AddOrUpdateDb(() =>
            {
                if (isResolved)
                    return;

                isResolved = true;
                onResolved(true);
            }, error =>
            {
                Debug.LogError("Could not save audio recording consent: " + error);
                if (isResolved)
                    return;

                isResolved = true;
                onResolved(true);
            });
        }
    }
}
