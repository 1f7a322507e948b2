/*
 * Calls named Firebase HTTPS callable functions through one private Call method. Call can raise
 * the loading screen, runs the function and handles the outcome on the main thread. Each public
 * wrapper builds the argument dictionary and turns the result into its callback: a plain success,
 * or a single bool or string read by key from the result dictionary. Instance is a scene singleton
 * set in Awake, and a duplicate object destroys itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Firebase.Extensions;
using Firebase.Functions;
using UnityEngine;

namespace App
{
    public class FirebaseFunctionsManager : AppComponent
    {
        #region Variables

        public static FirebaseFunctionsManager Instance { get; private set; }

        private FirebaseFunctions _functions;

        #endregion

        #region Unity Callback

        private void Awake()
        {
            base.Awake();

            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
        }

        #endregion

        #region Functions

        public void ArchiveUserData(string userId, Action onSuccess, Action<string> onFailure, bool showLoadingScreen = false)
        {
            Call("archiveUserData", new Dictionary<string, object> { { "userId", userId } }, _ => onSuccess?.Invoke(), onFailure, showLoadingScreen);
        }

        public void RestoreUserData(string userId, Action onSuccess, Action<string> onFailure, bool showLoadingScreen = false)
        {
            Call("restoreUserData", new Dictionary<string, object> { { "userId", userId } }, _ => onSuccess?.Invoke(), onFailure, showLoadingScreen);
        }

        public void ArchiveCompanyData(string companyId, Action onSuccess, Action<string> onFailure, bool showLoadingScreen = false)
        {
            Call("archiveCompanyData", new Dictionary<string, object> { { "companyId", companyId } }, _ => onSuccess?.Invoke(), onFailure, showLoadingScreen);
        }

        public void UpdateAssociatedUser(string userId, string associatedUserId, Action onSuccess, Action<string> onFailure)
        {
            Call("updateAssociatedUser", new Dictionary<string, object> { { "userId", userId }, { "associatedUserId", associatedUserId } }, _ => onSuccess?.Invoke(), onFailure, false);
        }

        public void SendPasswordResetLink(string email, Action<bool> onSuccess, Action<string> onFailure, bool showLoadingScreen = false)
        {
            // The bool tells whether the function found a user for the email.
            Call("sendPasswordResetLink", new Dictionary<string, object> { { "email", email } }, result => onSuccess?.Invoke((bool)result["userFound"]), onFailure, showLoadingScreen);
        }

        /// <summary>
        /// Always shows the loading screen. With the default null onFailure, an error goes to the
        /// error popup.
        /// </summary>
        public void RequestDeepLinkLogin(string email, bool remember, Action<bool> onSuccess, Action<string> onFailure = null)
        {
            Call("requestDeepLinkLogin", new Dictionary<string, object> { { "email", email }, { "remember", remember } }, result => onSuccess?.Invoke((bool)result["userExists"]), onFailure, true);
        }

        /// <summary>
        /// Never shows the loading screen. The callback receives the "projectId" string from the
        /// result.
        /// </summary>
        public void GetPendingSignatureProjectId(string userId, Action<string> onSuccess, Action<string> onFail)
        {
            Call("getPendingSignatureProjectId", new Dictionary<string, object> { { "userId", userId } }, result => onSuccess?.Invoke((string)result["projectId"]), onFail, false);
        }

        private void Call(string functionName, Dictionary<string, object> data, Action<IDictionary> onSuccess, Action<string> onFailure, bool showLoadingScreen)
        {
            if (showLoadingScreen)
                AppManager.SetLoadingScreen(true);

            // The default Functions instance is fetched on first use and kept.
            _functions ??= FirebaseFunctions.DefaultInstance;
            _functions.GetHttpsCallable(functionName).CallAsync(data).ContinueWithOnMainThread(task =>
            {
                if (task.IsFaulted || task.IsCanceled)
                {
                    var error = "Function " + functionName + " failed: " + (task.Exception?.GetBaseException().Message ?? "cancelled");

                    // Without a failure callback the error goes to LogErrorPopup, which hides the
                    // loading screen itself.
                    if (onFailure == null)
                    {
                        AppManager.instance.LogErrorPopup(error);
                        return;
                    }

                    // Only hidden if this call raised it.
                    if (showLoadingScreen)
                        AppManager.SetLoadingScreen(false);

                    Debug.LogError(error);
                    onFailure(error);
                    return;
                }

                // On success the loading screen stays up; turning it off is left to the code
                // behind onSuccess. A result that is not a dictionary reaches onSuccess as null.
                onSuccess(task.Result.Data as IDictionary);
            });
        }

        #endregion
    }

    /// <summary>
    /// Forwards to the instance ArchiveUserData with its default of no loading screen.
    /// </summary>
    public static class FirebaseFunctionsManagerCallForms
    {
        // _isAssociatedUser: the cloud function works from the user id alone (accepted and ignored)
        public static void ArchiveUserData(this FirebaseFunctionsManager manager, string userId, Action onSuccess, Action<string> onFailure, bool _isAssociatedUser)
            => manager.ArchiveUserData(userId, onSuccess, onFailure);
    }
}
