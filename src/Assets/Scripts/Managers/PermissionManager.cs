/*
 * Answers the app's permission checks with every permission granted. Each Is...Granted method
 * returns true, so every Check... method calls its success callback. ApplicationFocused is raised
 * each time the app regains focus.
 */
using System;
using UnityEngine;

namespace App
{
    // A standalone player asks no runtime permissions: the microphone, camera, gallery and notifications it has are granted.
    public class PermissionManager : AppComponent
    {
        #region Events

        public event Action ApplicationFocused;

        #endregion

        #region Unity Callback

        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus)
                ApplicationFocused?.Invoke();
        }

        #endregion

        #region Core

        public bool IsMicrophoneGranted()
        {
            return true;
        }

        public bool IsCameraGranted()
        {
            return true;
        }

        public bool IsNotificationsGranted()
        {
            return true;
        }

        /// <summary>
        /// Needs both microphone and camera. Since both checks return true, onFail is not reached.
        /// </summary>
        public void CheckCallPermissions(Action onSuccess, Action onFail)
        {
            if (IsMicrophoneGranted() && IsCameraGranted())
                onSuccess?.Invoke();
            else
                onFail?.Invoke();
        }

        public void CheckCameraPermissions(Action onSuccess, Action onFail)
        {
            if (IsCameraGranted())
                onSuccess?.Invoke();
            else
                onFail?.Invoke();
        }

        public void CheckGalleryReadPermission(Action onSuccess, Action onFail)
        {
            // Always succeeds and never calls onFail.
            onSuccess?.Invoke();
        }

        public void CheckPushNotificationsPermissions(Action<bool> onChecked)
        {
            // Always reports true.
            onChecked?.Invoke(IsNotificationsGranted());
        }

        #endregion
    }
}
