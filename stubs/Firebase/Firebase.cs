// Stand-in for Firebase (root namespace) and Firebase.Extensions (Firebase Unity SDK): FirebaseApp, DependencyStatus,
// LogLevel, FirebaseException; ContinueWithOnMainThread posts the continuation to the frame loop's main thread.
// Also the stand-ins' shared data folder (env FIREBASE_DATA, default <persistentDataPath>/firebase) and JSON files
// written under a lock file, so two processes (the two apps) can share them.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Firebase
{
    /// <summary>
    /// Imitates the SDK's app object, dependency check, log level, exception type and main-thread
    /// continuations. ContinueWithOnMainThread waits for the task, then posts the continuation to
    /// FrameLoop and completes its own task with the continuation's result or exception.
    /// SharedFile.Update holds the lock file while it reads, changes and rewrites the file, and
    /// Read and Lock retry on IOException every 5 ms.
    /// </summary>
    public enum DependencyStatus { Available, UnavailableDisabled, UnavailableInvalid, UnavilableMissing, UnavailablePermission, UnavailableUpdateRequired, UnavailableUpdating, UnavailableOther }

    public enum LogLevel { Verbose, Debug, Info, Warning, Error, Assert }

    public class FirebaseException : Exception
    {
        public int ErrorCode { get; }
        public FirebaseException() { }
        public FirebaseException(int errorCode) { ErrorCode = errorCode; }
        public FirebaseException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public FirebaseException(int errorCode, string message, Exception inner) : base(message, inner) { ErrorCode = errorCode; }
    }

    public sealed class FirebaseApp : IDisposable
    {
        static FirebaseApp defaultInstance;
        public static FirebaseApp DefaultInstance => defaultInstance ??= new FirebaseApp("__FIRAPP_DEFAULT");
        public static LogLevel LogLevel { get; set; } = LogLevel.Info;
        public string Name { get; }

        FirebaseApp(string name) { Name = name; }

        /// <summary>
        /// Always reports Available at once, whereas the SDK checks for, and on Android may try to
        /// fix, missing Google Play services.
        /// </summary>
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(DependencyStatus.Available);
        public void Dispose() { }

        // The stand-ins' shared data folder.
        internal static string DataFolder
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("FIREBASE_DATA");
                if (string.IsNullOrEmpty(path)) path = Path.Combine(Application.persistentDataPath, "firebase");
                path = Path.GetFullPath(path);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        internal static Task<T> Fail<T>(Exception e) => Task.FromException<T>(e);
    }

    // A JSON file that several processes share: read whole, written whole (temp file + rename) under "<file>.lock".
    internal static class SharedFile
    {
        public static JObject Read(string path)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (!File.Exists(path)) return new JObject();
                    using var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
                    return JObject.Load(reader);
                }
                catch (IOException) when (attempt < 200) { Thread.Sleep(5); }
            }
        }

        public static void Write(string path, JObject content)
        {
            var temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, content.ToString(Formatting.Indented));
            File.Move(temp, path, true);
        }

        public static IDisposable Lock(string path)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (attempt < 2000) { Thread.Sleep(5); }
            }
        }

        // Reads the file under its lock, lets `change` alter it and writes it back when change returns true.
        public static T Update<T>(string path, Func<JObject, (bool write, T result)> change)
        {
            using (Lock(path))
            {
                var content = Read(path);
                var (write, result) = change(content);
                if (write) Write(path, content);
                return result;
            }
        }
    }
}

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        static Task<TResult> OnMainThread<TTask, TResult>(TTask task, Func<TTask, TResult> continuation) where TTask : Task
        {
            var done = new TaskCompletionSource<TResult>();
            if (!task.IsCompleted) FrameLoop.Track(task);
            task.ContinueWith(t => FrameLoop.Post(() =>
            {
                try { done.SetResult(continuation(task)); }
                catch (Exception e) { done.SetException(e); }
            }), TaskContinuationOptions.ExecuteSynchronously);
            return done.Task;
        }

        public static Task ContinueWithOnMainThread(this Task task, Action<Task> continuation) =>
            OnMainThread(task, t => { continuation(t); return true; });
        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation) =>
            OnMainThread(task, t => { continuation(t); return true; });
        public static Task<TResult> ContinueWithOnMainThread<TResult>(this Task task, Func<Task, TResult> continuation) =>
            OnMainThread(task, continuation);
        public static Task<TResult> ContinueWithOnMainThread<T, TResult>(this Task<T> task, Func<Task<T>, TResult> continuation) =>
            OnMainThread(task, continuation);
        public static Task ContinueWithOnMainThread(this Task task, Action<Task> continuation, CancellationToken cancellationToken) =>
            OnMainThread(task, t => { cancellationToken.ThrowIfCancellationRequested(); continuation(t); return true; });
    }
}
