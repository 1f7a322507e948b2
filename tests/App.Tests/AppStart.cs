using System;
using System.IO;
using System.Runtime.CompilerServices;
using Aldalix.FiniteStateMachine;
using Player;
using UnityEngine;

namespace App.Tests
{
    // Each test run keeps its data (PlayerPrefs, the Firebase stand-in's store) in a folder of its own.
    static class TestData
    {
        /// <summary>
        /// Runs once before anything else in this assembly, so every test in the run reads the same
        /// folders.
        /// </summary>
        [ModuleInitializer]
        internal static void UseFreshDataFolder()
        {
            // "N" gives 32 hex digits without hyphens, so each run gets its own folder.
            var folder = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ENTERPRISE_DATA", folder);
            Environment.SetEnvironmentVariable("FIREBASE_DATA", Path.Combine(folder, "firebase"));
        }

        // The app started with nobody signed in on this device (another test may have left someone signed in).
        public static T StartSignedOut<T>(string scene) where T : StateMachine
        {
            Firebase.Auth.FirebaseAuth.DefaultInstance.SignOut();
            return Start<T>(scene);
        }

        // The scene loaded as the Player loads it, run until the app is idle.
        public static T Start<T>(string scene) where T : StateMachine
        {
            var machine = (T)Scenes.Load(scene);
            // Until the frames settle, the scene's states and screens may still be half set up.
            FrameLoop.RunUntilIdle();
            return machine;
        }
    }
}
