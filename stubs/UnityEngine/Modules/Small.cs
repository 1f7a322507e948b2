// Stand-in for the small Unity modules that src/ imports: UnityEngine.Serialization (FormerlySerializedAs),
// UnityEngine.Android (Permission), UnityEngine.Animations, UnityEngine.Assertions, Unity.Collections.LowLevel.Unsafe, Unity.VisualScripting.
// Most files only import these namespaces; each holds what src/ uses of it.
using System;

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
        public string oldName { get; }
    }
}

namespace UnityEngine.Android
{
    // Not an Android device: the Android-only permission requests are never made here.
    public struct Permission
    {
        public const string Camera = "android.permission.CAMERA";
    }
}

namespace UnityEngine.Animations
{
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
    }

    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage) : base(userMessage == null ? message : message + "\n" + userMessage) { }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => System.Runtime.InteropServices.Marshal.SizeOf<T>();
    }
}

namespace Unity.VisualScripting
{
    public static class UnityObjectUtility
    {
    }
}
