/*
 * Keeps this device's Firebase Cloud Messaging registration for the signed-in user and counts that
 * user's unread messages for the badge. SetupFirebaseMessaging stores the Device it registers, and
 * RemoveDevice later deletes and forgets it. CurrentUser takes the user from the desktop or the
 * mobile state machine according to AppManager.isDesktop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Firebase.Extensions;
using Firebase.Messaging;
using UnityEngine;

namespace App
{
    public class FirebaseCloudMessagingManager : AppComponent
    {
        #region Variables

        private Device _device;

        /// <summary>
        /// Both branches need a signed-in user, because callers read .Id from the result.
        /// </summary>
        private User CurrentUser => AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.AuthManager.User : AppStateMachine.Instance.AuthManager.User;

        #endregion

        #region Core

        // Registers this device's messaging token for the signed-in user, then carries on whatever the outcome.
        public void SetupFirebaseMessaging(Action onSuccess)
        {
            FirebaseMessaging.GetTokenAsync().ContinueWithOnMainThread(task =>
            {
                // A failed or cancelled token request is logged and the flow continues without a
                // registered device.
                if (task.IsFaulted || task.IsCanceled)
                {
                    Debug.LogError("[FCM] Could not get the messaging token: " + task.Exception?.GetBaseException().Message);
                    onSuccess?.Invoke();
                    return;
                }

                // The messaging token doubles as the record's Id. LastUpdated is stored in UTC.
                _device = new Device
                {
                    Id = task.Result,
                    UserId = CurrentUser.Id,
                    Token = task.Result,
                    DeviceModel = SystemInfo.deviceModel,
                    AppVersion = Application.version,
                    LastUpdated = DateTime.UtcNow
                };

                // Success and failure both end in onSuccess. A registration error is only logged.
                _device.AddOrUpdateDb(() => onSuccess?.Invoke(), error =>
                {
                    Debug.LogError("[FCM] Could not register the device: " + error);
                    onSuccess?.Invoke();
                }, null, false);
            });
        }

        public void RemoveDevice(Action OnSuccess, Action<string> OnFailure)
        {
            // Nothing was registered in this session, so removal counts as done.
            if (_device == null)
            {
                OnSuccess?.Invoke();
                return;
            }

            _device.DeleteFromDb(() =>
            {
                // The reference is cleared only after the delete succeeds, so after a failure a
                // later call tries again.
                _device = null;
                OnSuccess?.Invoke();
            }, error => OnFailure?.Invoke(error));
        }

        // The app icon's badge shows the signed-in user's unread messages.
        public void UpdateBadge()
        {
            // The user id is read once, before the query starts.
            var userId = CurrentUser.Id;

            StartCoroutine(new Message().GetAllWithTask<Message>(messages =>
            {
                // A message with no Viewers list counts as unread. For example, three messages
                // where the user is in only one Viewers list give 2.
                var unreadCount = messages.Count(message => message.Viewers == null || !message.Viewers.Contains(userId));
                Debug.Log("[FCM] Badge: " + unreadCount);
            }, error => Debug.LogError("[FCM] Could not update the badge: " + error),
            new Dictionary<string, string> { { "ReceiverId", userId } }));
        }

        #endregion
    }
}
