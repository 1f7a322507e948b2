// Stand-in for Vuplex.WebView (Vuplex 3D WebView): a web view that renders nothing. It records and prints the URL,
// HTML, script and message it is given, keeps the history, and raises the load events (LoadProgressChanged
// Started/Finished, UrlChanged) on the main thread as a page that loads would. MessageEmitted carries only what a
// stand-in page posts through Emit (the BoldSign stand-in's signing page does). The static events UrlLoaded and
// ScriptExecuted let other stand-ins see what is opened in any web view.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Vuplex.WebView
{
    public class EventArgs<T> : EventArgs
    {
        public readonly T Value;
        public EventArgs(T value) { Value = value; }
    }

    public enum ProgressChangeType { Started, Updated, Finished, Failed }

    public class ProgressChangedEventArgs : EventArgs
    {
        public readonly float Progress;
        public readonly ProgressChangeType Type;
        public ProgressChangedEventArgs(ProgressChangeType type, float progress) { Type = type; Progress = progress; }
    }

    public class UrlChangedEventArgs : EventArgs
    {
        public readonly string Url;
        public UrlChangedEventArgs(string url) { Url = url; }
    }

    public interface IWebView
    {
        event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        event EventHandler<EventArgs<string>> MessageEmitted;
        event EventHandler<UrlChangedEventArgs> UrlChanged;
        bool IsDisposed { get; }
        bool IsInitialized { get; }
        string Url { get; }
        void LoadUrl(string url);
        void LoadHtml(string html);
        Task<string> ExecuteJavaScript(string javaScript);
        void ExecuteJavaScript(string javaScript, Action<string> callback);
        void PostMessage(string data);
        Task<bool> CanGoBack();
        void GoBack();
        void Reload();
        void Dispose();
    }

    public class WebViewStandIn : IWebView
    {
        public static event Action<WebViewStandIn, string> UrlLoaded;
        public static event Action<WebViewStandIn, string> ScriptExecuted;

        readonly List<string> history = new List<string>();

        public event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        public event EventHandler<EventArgs<string>> MessageEmitted;
        public event EventHandler<UrlChangedEventArgs> UrlChanged;
        public bool IsDisposed { get; private set; }
        public bool IsInitialized => true;
        public string Url { get; private set; } = "";
        public string Html { get; private set; }

        public void LoadUrl(string url)
        {
            history.Add(url);
            Open(url, null);
        }

        public void LoadHtml(string html)
        {
            Debug.Log("[WebView] load HTML: " + html);
            history.Add("about:blank");
            Open("about:blank", html);
        }

        void Open(string url, string html)
        {
            if (html == null && url != "about:blank") Debug.Log("[WebView] load URL: " + url);
            Url = url;
            Html = html;
            UrlLoaded?.Invoke(this, url);
            FrameLoop.Post(() =>
            {
                if (IsDisposed) return;
                LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Started, 0f));
                UrlChanged?.Invoke(this, new UrlChangedEventArgs(url));
                // Started and Finished fire together on a later main-thread frame, with no Updated
                // steps, because no page is fetched; a real Vuplex load reports progress as it
                // goes and can end in Failed.
                LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressChangeType.Finished, 1f));
            });
        }

        public Task<string> ExecuteJavaScript(string javaScript)
        {
            Debug.Log("[WebView] run script: " + javaScript);
            ScriptExecuted?.Invoke(this, javaScript);
            // Every script resolves with an empty string here, whereas the Vuplex web view
            // resolves with the script's result.
            return Task.FromResult("");
        }

        public void ExecuteJavaScript(string javaScript, Action<string> callback)
        {
            ExecuteJavaScript(javaScript);
            FrameLoop.Post(() => callback?.Invoke(""));
        }

        public void PostMessage(string data) => Debug.Log("[WebView] message to page: " + data);

        // What the page posts with window.vuplex.postMessage: delivered to MessageEmitted on the main thread.
        public void Emit(string message) => FrameLoop.Post(() =>
        {
            if (!IsDisposed) MessageEmitted?.Invoke(this, new EventArgs<string>(message));
        });

        /// <summary>
        /// Back navigation follows only the loads this object recorded through LoadUrl and
        /// LoadHtml, not redirects or navigation inside a page.
        /// </summary>
        public Task<bool> CanGoBack() => Task.FromResult(history.Count > 1);

        public void GoBack()
        {
            if (history.Count < 2) return;
            history.RemoveAt(history.Count - 1);
            Open(history[history.Count - 1], null);
        }

        public void Reload() => Open(Url, Html);

        public void Dispose() => IsDisposed = true;
    }

    public class CanvasWebViewPrefab : MonoBehaviour
    {
        readonly TaskCompletionSource<bool> initialized = new TaskCompletionSource<bool>();
        [SerializeField] bool visible = true;

        public string InitialUrl;
        public IWebView WebView { get; private set; }
        public event EventHandler Initialized;

        public bool Visible { get => visible; set => visible = value; }

        public static CanvasWebViewPrefab Instantiate() => new GameObject("CanvasWebViewPrefab").AddComponent<CanvasWebViewPrefab>();

        public static CanvasWebViewPrefab Instantiate(IWebView webView)
        {
            var prefab = Instantiate();
            prefab.WebView = webView;
            return prefab;
        }

        public Task WaitUntilInitialized() => initialized.Task;

        void Start()
        {
            if (WebView == null) WebView = Web.CreateWebView();
            initialized.TrySetResult(true);
            Initialized?.Invoke(this, EventArgs.Empty);
            if (!string.IsNullOrEmpty(InitialUrl)) WebView.LoadUrl(InitialUrl);
        }

        public void Destroy() => UnityEngine.Object.Destroy(gameObject);

        void OnDestroy() => WebView?.Dispose();
    }

    public static class Web
    {
        public static string UserAgent { get; private set; } = "";

        public static IWebView CreateWebView() => new WebViewStandIn();

        public static void SetUserAgent(bool mobile) =>
            UserAgent = mobile ? "Mozilla/5.0 (Linux; Android 10; Mobile) AppleWebKit/537.36 (KHTML, like Gecko) Chrome Mobile Safari/537.36"
                               : "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome Safari/537.36";

        public static void SetUserAgent(string userAgent) => UserAgent = userAgent;

    }
}
