/*
 * Holds the app-wide singleton that other code reaches through instance. isDesktop chooses between
 * the mobile AppStateMachine and the desktop DesktopStateMachine for every UI this class touches.
 * SetLoadingScreen sends one request either to the mobile overlay or, on desktop, to the
 * full-window overlay or the main-panel overlay, and ShowLoadingScreen fills in whichever overlay
 * was chosen. The internet helpers read Unity's reachability, keep a static flag and show or hide
 * the offline popup to match.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Desktop;

namespace App
{
    public class AppManager : AppComponent
    {
        #region Variables

        /// <summary>
        /// Set in Awake. The static methods dereference it, so an AppManager must have awoken
        /// before they are called.
        /// </summary>
        public static AppManager instance;

        // Ticked in the desktop scene
        public bool isDesktop;

        /// <summary>
        /// Starts true and changes only through SetDeviceAccessToInternet.
        /// </summary>
        public static bool HasDeviceAccessToInternet { get; private set; } = true;

        public static string ScreenShareExtensionBundleId => Application.identifier + ".ScreenShare";

        #endregion

        #region Unity Callback

        private void Awake()
        {
            base.Awake();

            // The first instance stays; any later one destroys its whole GameObject.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;
        }

        #endregion

        #region Loading Screen

        public static void SetLoadingScreen(bool enable, string fileName = null, float progress = 0f)
        {
            // Mobile has one overlay, driven directly.
            if (!instance.isDesktop)
            {
                var sm = AppStateMachine.Instance;
                ShowLoadingScreen(enable, fileName, progress, sm.Loading_Screen_Canvas, sm.LoadingScreen_GameObject_LoadingInformation, sm.LoadingScreen_GameObject_DownloadingFileInformation,
                    sm.LoadingScreen_Text_Filename, sm.LoadingScreen_Text_ProgressPercentage, sm.LoadingScreen_Image_ProgressPercentage);
                return;
            }

            // Once signed in, the loading screen covers the main panel only
            var desktop = DesktopStateMachine.Instance;
            // With enable true and the main panel active, onMainPanel is true. The full-window
            // overlay is then hidden and the main-panel overlay shown. With enable false, both
            // overlays are hidden.
            var onMainPanel = enable && desktop.MainPanel.activeInHierarchy;

            ShowLoadingScreen(enable && !onMainPanel, fileName, progress, desktop.Loading_Screen_Canvas, desktop.LoadingScreen_GameObject_LoadingInformation, desktop.LoadingScreen_GameObject_DownloadingFileInformation,
                desktop.LoadingScreen_Text_Filename, desktop.LoadingScreen_Text_ProgressPercentage, desktop.LoadingScreen_Image_ProgressPercentage);
            // Input is blocked only under the overlay that is actually showing.
            desktop.Loading_Screen_CanvasGroup.blocksRaycasts = enable && !onMainPanel;

            ShowLoadingScreen(onMainPanel, fileName, progress, desktop.Loading_Screen_Canvas_MainPanel, desktop.LoadingScreen_GameObject_LoadingInformation_MainPanel, desktop.LoadingScreen_GameObject_DownloadingFileInformation_MainPanel,
                desktop.LoadingScreen_Text_Filename_MainPanel, desktop.LoadingScreen_Text_ProgressPercentage_MainPanel, desktop.LoadingScreen_Image_ProgressPercentage_MainPanel);
            desktop.Loading_Screen_CanvasGroup_MainPanel.blocksRaycasts = onMainPanel;
        }

        private static void ShowLoadingScreen(bool enable, string fileName, float progress, Canvas canvas, GameObject loadingInformation, GameObject downloadingFileInformation,
            TMP_Text filenameText, TMP_Text progressPercentageText, Image progressPercentageImage)
        {
            // Disabling only turns off the canvas and leaves the child panels as they were.
            canvas.enabled = enable;

            if (!enable)
                return;

            // A null or empty fileName shows the generic loading panel. A name shows the download
            // panel with progress from 0 to 1, for example 0.456 shown as 46% with the bar 45.6%
            // full.
            var isDownloading = !string.IsNullOrEmpty(fileName);
            loadingInformation.SetActive(!isDownloading);
            downloadingFileInformation.SetActive(isDownloading);

            if (isDownloading)
            {
                filenameText.text = fileName;
                progressPercentageText.text = Mathf.RoundToInt(progress * 100f) + "%";
                progressPercentageImage.fillAmount = progress;
            }
        }

        #endregion

        #region Internet

        public bool HasInternetReachability()
        {
            return Application.internetReachability != NetworkReachability.NotReachable;
        }

        public IEnumerator CheckInternetConnection(Action<bool> onChecked)
        {
            // Waits one frame before reporting reachability to the callback.
            yield return null;

            onChecked?.Invoke(HasInternetReachability());
        }

        public void SetDeviceAccessToInternet(bool hasAccess)
        {
            HasDeviceAccessToInternet = hasAccess;

            // The offline popup comes from whichever state machine matches the platform.
            var offlinePopup = isDesktop ? DesktopStateMachine.Instance.ModalPopup_Offline : AppStateMachine.Instance.ModalPopup_Offline;

            if (hasAccess)
                offlinePopup.HideNow();
            else
                offlinePopup.Display();
        }

        public void ExecuteIfOnline(Action action)
        {
            var isOnline = HasInternetReachability();
            // Every call refreshes the flag and the popup, so being online also hides a showing
            // offline popup.
            SetDeviceAccessToInternet(isOnline);

            if (isOnline)
                action?.Invoke();
        }

        #endregion

        #region Utility

        public void LogErrorPopup(string message)
        {
            // The loading screen is hidden first so it does not cover the error popup.
            SetLoadingScreen(false);

            if (isDesktop)
                DesktopStateMachine.Instance.Popup_ErrorMessagePopup.Display(message);
            else
                AppStateMachine.Instance.Popup_ErrorMessagePopup.Display(message);

            Debug.LogError(message);
        }

        public static void SanitizedPhoneNumberInputField(string value, TMP_InputField inputField)
        {
            // Keeps digits only, so "+1 (555) 010" becomes "1555010". SetTextWithoutNotify writes
            // the text without raising the field's change events again, which keeps an
            // onValueChanged handler from re-entering itself.
            inputField.SetTextWithoutNotify(Regex.Replace(value, "[^0-9]", ""));
        }

        #endregion
    }
}
