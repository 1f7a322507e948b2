#if UNITY_STANDALONE_WIN
using System;
using UnityEngine;

namespace App.BranchWindows
{
    /// <summary>
    /// Runs before the splash screen (<see cref="RuntimeInitializeLoadType.BeforeSplashScreen"/>) so that:
    ///   - a second instance (deep link arriving while we're already running) hands off and exits
    ///   - the registry fallback for <c>melmebex://</c> is in place
    ///   - the cold-start deep link is captured for the normal attribution flow to pick up
    /// </summary>
    internal static class BranchWindowsBootstrap
    {
        private const string MutexName  = @"Local\MelmeBex.Branch.SingleInstance";
        private const string WindowClass = "MelmeBex_Branch_IPC_Window";

        /// <summary>URI this process was launched with, used once at cold start.</summary>
        public static string ColdStartUri  { get; private set; }

        /// <summary>True when this process was a second instance that forwarded its URI. No session was opened.</summary>
        public static bool IsSecondaryInstance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void Bootstrap()
        {
            try
            {
                ColdStartUri = BranchWindowsUri.ExtractSchemeUri(Environment.GetCommandLineArgs());

                // Idempotent; no-op when the current registration is already in place.
                BranchWindowsUriScheme.EnsureRegistered();

                if (!BranchWindowsBridge.BeginSingleInstance(MutexName, WindowClass, Environment.CommandLine))
                {
                    // Another instance owns the mutex and has been handed our URI. Do not continue
                    // booting this process - there is exactly one running MelmeBex.
                    IsSecondaryInstance = true;
                    Debug.Log("[BRANCH] Secondary instance - forwarded deep link and quitting.");
                    Application.Quit();
                }
            }
            catch (Exception exc)
            {
                Debug.LogWarning($"[BRANCH] Windows bootstrap failed: {exc.Message}");
            }
        }
    }
}
#endif
