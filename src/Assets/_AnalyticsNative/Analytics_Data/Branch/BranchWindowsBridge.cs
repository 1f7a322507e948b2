#if UNITY_STANDALONE_WIN
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using AOT;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace App.BranchWindows
{
    /// <summary>
    /// C# bindings for BranchWindowsBridge.dll.
    ///
    /// Callbacks fire on native/background threadpool threads. Every one hops to the Unity main
    /// thread via a PlayerLoop-timed task before touching Unity state.
    /// </summary>
    public static class BranchWindowsBridge
    {
        private const string DllName = "BranchWindowsBridge";

        private static readonly SessionCallback s_sessionCallback = OnNativeSession;
        private static readonly LogCallback s_logCallback = OnNativeLog;
        private static readonly SecondInstanceCallback s_secondInstanceCallback = OnNativeSecondInstance;

        // userTokens tie a Bridge_OpenSession call to its completion callback.
        private static readonly ConcurrentDictionary<ulong, Action<bool, string>> s_pending = new ConcurrentDictionary<ulong, Action<bool, string>>();
        private static long s_nextToken;

        /// <summary>Resolved deep-link payload. Fired on main thread.</summary>
        public static event Action<string> DeepLinkResolved;
        /// <summary>Session failure message. Fired on main thread.</summary>
        public static event Action<string> DeepLinkFailed;

        public static bool IsInitialized { get; private set; }

        public static void Init(string branchKey, string appVersion)
        {
            if (IsInitialized) return;
            Bridge_SetLogCallback(s_logCallback);
            Bridge_Init(branchKey ?? string.Empty, appVersion ?? "1.0");
            IsInitialized = true;
        }

        /// <summary>
        /// Returns true if this process now owns the single-instance mutex. False means another
        /// instance is already running and has been handed our command line (the caller should exit).
        /// </summary>
        public static bool BeginSingleInstance(string mutexName, string windowClass, string commandLine)
        {
            return Bridge_BeginSingleInstance(mutexName, windowClass, commandLine, s_secondInstanceCallback) != 0;
        }

        /// <summary>
        /// Opens a session, resolving <paramref name="uri"/> if non-empty.
        /// Emits DeepLinkResolved or DeepLinkFailed.
        /// </summary>
        public static void OpenSession(string uri)
        {
            if (!IsInitialized)
            {
                Debug.LogWarning("[BRANCH] OpenSession called before Init.");
                return;
            }
            ulong token = (ulong)Interlocked.Increment(ref s_nextToken);
            s_pending[token] = (isError, payload) =>
            {
                if (isError) DeepLinkFailed?.Invoke(payload);
                else DeepLinkResolved?.Invoke(payload);
            };
            Bridge_OpenSession(string.IsNullOrEmpty(uri) ? null : uri, s_sessionCallback, token);
        }

        public static void Shutdown()
        {
            if (!IsInitialized) return;
            IsInitialized = false;
            try
            {
                Bridge_Shutdown();
            }
            catch (Exception exc)
            {
                Debug.LogWarning($"[BRANCH] Bridge_Shutdown threw: {exc.Message}");
            }
            s_pending.Clear();
        }

        // ---------------------------------------------------------------- P/Invoke

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Bridge_Init([MarshalAs(UnmanagedType.LPUTF8Str)] string branchKey,
                                              [MarshalAs(UnmanagedType.LPUTF8Str)] string appVersion);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Bridge_SetLogCallback(LogCallback cb);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Bridge_OpenSession([MarshalAs(UnmanagedType.LPWStr)] string uri,
                                                     SessionCallback cb,
                                                     ulong userToken);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int Bridge_BeginSingleInstance([MarshalAs(UnmanagedType.LPWStr)] string mutexName,
                                                            [MarshalAs(UnmanagedType.LPWStr)] string windowClass,
                                                            [MarshalAs(UnmanagedType.LPWStr)] string commandLine,
                                                            SecondInstanceCallback cb);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void Bridge_Shutdown();


        // ---------------------------------------------------------------- callbacks

        // Delegates must stay alive while native code holds them - keep static references so
        // the garbage collector does not collect them.
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void LogCallback(int level, [MarshalAs(UnmanagedType.LPUTF8Str)] string message);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SessionCallback(int isError, [MarshalAs(UnmanagedType.LPUTF8Str)] string payloadOrError, ulong userToken);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SecondInstanceCallback([MarshalAs(UnmanagedType.LPWStr)] string commandLine);

        [MonoPInvokeCallback(typeof(SessionCallback))]
        private static void OnNativeSession(int isError, string payloadOrError, ulong userToken)
        {
            if (!s_pending.TryRemove(userToken, out var continuation)) return;
            bool err = isError != 0;
            UniTask.Post(() => continuation(err, payloadOrError));
        }

        [MonoPInvokeCallback(typeof(LogCallback))]
        private static void OnNativeLog(int level, string message)
        {
            string line = "[BRANCH][native] " + message;
            UniTask.Post(() =>
            {
                if (level >= 2) Debug.LogError(line);
                else if (level == 1) Debug.LogWarning(line);
                else Debug.Log(line);
            });
        }

        [MonoPInvokeCallback(typeof(SecondInstanceCallback))]
        private static void OnNativeSecondInstance(string commandLine)
        {
            // A new instance forwarded its command line; open a session for its URI.
            string uri = BranchWindowsUri.ExtractSchemeUri(commandLine);
            if (string.IsNullOrEmpty(uri)) return;
            UniTask.Post(() => OpenSession(uri));
        }
    }
}
#endif
