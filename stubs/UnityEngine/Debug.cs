// Stand-in for UnityEngine.Debug (Unity engine core): log lines go to the console (standard output),
// through LogHandler, which the Player and the tests may replace.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static Action<LogType, string> LogHandler = (type, message) =>
            Console.WriteLine(type == LogType.Log ? message : "[" + type + "] " + message);


        public static void Log(object message) => LogHandler(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => LogHandler(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => LogHandler(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => LogHandler(LogType.Exception, exception.ToString());
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) LogHandler(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogHandler(LogType.Assert, message?.ToString()); }
        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which shows the line in the Scene view;
        /// DrawRay does the same.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f) { }
    }
}
