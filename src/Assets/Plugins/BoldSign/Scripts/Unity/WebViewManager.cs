/*
 * Hosts a Vuplex canvas web view as an overlay over the app UI. Start waits for the prefab to
 * initialize, hooks its message and load-progress events, sets _initialized and then hides the
 * browser. Until that flag is set, every public show, hide, load, script and dispose call returns
 * without effect. Each load method first shows the browser, which also hides the main app UI
 * through ShowUI, while HideBrowser blanks the page and brings that UI back. Page messages and
 * finished loads are re-raised to subscribers as OnMessageFromJS and OnPageLoaded.
 */
using System;
using Vuplex.WebView;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class WebViewManager : MonoBehaviour
    {
        #region Serialized Variables

        [SerializeField] private CanvasWebViewPrefab webViewPrefab;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform webViewRectTransform;
        [SerializeField] private Button backButton;

        #endregion

        #region Variables
        /// <summary>
        /// Set by ShowBrowser and HideBrowser to mirror whether the overlay is currently visible.
        /// </summary>
        [HideInInspector] public bool isShown;

        public Button BackButton => backButton;

        private bool _initialized = false;

        private float _showBackButtonOffset = 250f;
        private float _hideBackButtonOffset = 30f;

        #endregion

        #region Events

        public event Action<string> OnMessageFromJS;
        public event Action OnPageLoaded;

        #endregion

        #region Unity Callback

        private async void Start()
        {
            // With no prefab the component never initializes, so every public method stays a
            // no-op.
            if (webViewPrefab == null)
            {
                Debug.LogError("WebViewPrefab is not assigned.");
                return;
            }

            Web.SetUserAgent(!AppManager.instance.isDesktop);
            webViewPrefab.Visible = false;
            // WebView is only available after this await, so the event hookups below must follow
            // it.
            await webViewPrefab.WaitUntilInitialized();

            webViewPrefab.WebView.MessageEmitted += HandleJsMessage;
            webViewPrefab.WebView.LoadProgressChanged += HandleLoadProgress;

            _initialized = true;

            // Starts hidden, which also loads about:blank and shows the main app UI through
            // ShowUI(true).
            HideBrowser();
        }

        #endregion

        #region Core

        public void ShowBrowser()
        {
            if (!_initialized)
                return;

            // Visibility, alpha, raycast blocking and interactability are switched together so the
            // overlay both draws and takes input, while the app UI is switched the opposite way.
            webViewPrefab.Visible = true;
            canvasGroup.alpha = 1;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.interactable = true;
            ShowUI(false);
            isShown = true;
        }

        public void HideBrowser()
        {
            if (!_initialized)
                return;

            // Loading about:blank drops the current page, so the previous document does not stay
            // loaded while hidden.
            webViewPrefab.WebView.LoadUrl("about:blank");
            webViewPrefab.Visible = false;
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;
            ShowUI(true);
            isShown = false;
        }

        private void ShowBackButton(bool show)
        {
            backButton.gameObject.SetActive(show);
        }

        private void SetWebViewHeightOffsetsPosition(float offset)
        {
            // Insets top and bottom by the same amount: an offset of 30 gives offsetMax.y -30 and
            // offsetMin.y 30, making the view 60 units shorter than its anchors allow.
            webViewRectTransform.offsetMax = new Vector2(webViewRectTransform.offsetMax.x, -offset);
            webViewRectTransform.offsetMin = new Vector2(webViewRectTransform.offsetMin.x, offset);
        }

        public void LoadHtmlString(string html)
        {
            if (!_initialized)
                return;

            ShowBrowser();
            webViewPrefab.WebView.LoadHtml(html);
        }

        public void LoadFromStreamingAssets(string relativePath)
        {
            if (!_initialized)
                return;

            ShowBrowser();

            string normalizedPath = relativePath.Replace("\\", "/");
            string url = "streaming-assets://" + normalizedPath;

            Debug.Log("Loading from StreamingAssets: " + url);
            webViewPrefab.WebView.LoadUrl(url);
        }

        public void LoadFromAbsolutePath(string absolutePath)
        {
            if (!_initialized)
                return;

            ShowBrowser();
            string normalized = absolutePath.Replace("\\", "/");
            string url = "file://" + normalized.Replace(" ", "%20");
            Debug.Log("Loading local file: " + url);
            webViewPrefab.WebView.LoadUrl(url);
        }

        public void LoadUrl(string url)
        {
            if (!_initialized)
                return;

            ShowBrowser();
            webViewPrefab.WebView.LoadUrl(url);
        }

        public void ExecuteJS(string js)
        {
            if (!_initialized)
                return;

            // Unlike the load methods, this does not show the browser first.
            webViewPrefab.WebView.ExecuteJavaScript(js);
        }

        public void Dispose()
        {
            // The IsDisposed check makes repeated calls harmless instead of disposing twice.
            if (_initialized && webViewPrefab.WebView != null && !webViewPrefab.WebView.IsDisposed)
            {
                webViewPrefab.WebView.Dispose();
            }
        }
        #endregion

        #region Private Methods


        private void HandleJsMessage(object sender, EventArgs<string> e)
        {
            Debug.Log("[WebViewManager] JS message: " + e.Value);
            OnMessageFromJS?.Invoke(e.Value);
        }

        private void HandleLoadProgress(object sender, ProgressChangedEventArgs e)
        {
            // Only the Finished stage raises OnPageLoaded; intermediate progress updates are
            // ignored.
            if (e.Type == ProgressChangeType.Finished)
            {
                Debug.Log("[WebViewManager] Page loaded");
                OnPageLoaded?.Invoke();
            }
        }

        private void ShowUI(bool show)
        {
            // Uses the same platform flag as the user agent setting in Start to pick the desktop
            // or mobile state machine.
            if (AppManager.instance.isDesktop)
            {
                Desktop.DesktopStateMachine.Instance.ShowMainPanel(show);
            }
            else
            {
                AppStateMachine.Instance.ShowUI(show);
            }
        }

        #endregion
    }
}
