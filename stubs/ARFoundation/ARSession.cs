// Stand-in for AR Foundation's ARSession (UnityEngine.XR.ARFoundation): the device's session reaches SessionTracking a few frames after it is enabled, firing stateChanged.
using System;
using System.Collections;
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARFoundation
{
    public enum ARSessionState { None = 0, Unsupported = 1, CheckingAvailability = 2, NeedsInstall = 3, Installing = 4, Ready = 5, SessionInitializing = 6, SessionTracking = 7 }

    public readonly struct ARSessionStateChangedEventArgs
    {
        public ARSessionStateChangedEventArgs(ARSessionState state) { this.state = state; }
        public ARSessionState state { get; }
    }

    public class ARSession : MonoBehaviour
    {
        const int FramesToTrack = 3;

        static ARSessionState s_State;
        public static event Action<ARSessionStateChangedEventArgs> stateChanged;
        public static ARSessionState state
        {
            get => s_State;
            private set { if (s_State == value) return; s_State = value; FrameLoop.Activity(); stateChanged?.Invoke(new ARSessionStateChangedEventArgs(value)); }
        }

        /// <summary>
        /// These are ignored here, whereas in AR Foundation they try to install or update missing
        /// AR software and set the app frame rate to match the AR frames.
        /// </summary>
        [SerializeField] private bool m_AttemptUpdate = true;
        [SerializeField] private bool m_MatchFrameRate = true;

        int framesLeft;



        // Forgets what was tracked (planes, meshes) and starts over.
        public void Reset()
        {
            if (!isActiveAndEnabled) return;
            state = ARSessionState.SessionInitializing;
            framesLeft = FramesToTrack;
        }

        void OnEnable()
        {
            // Unlike AR Foundation, which checks availability through the XR subsystem, this goes
            // straight to Ready and then to initializing; Update counts framesLeft down 2, 1, 0,
            // so tracking starts on the third Update.
            if (state < ARSessionState.Ready) state = ARSessionState.Ready;
            state = ARSessionState.SessionInitializing;
            framesLeft = FramesToTrack;
        }

        void Update()
        {
            if (state == ARSessionState.SessionInitializing && --framesLeft <= 0) state = ARSessionState.SessionTracking;
        }

        void OnDisable()
        {
            if (state > ARSessionState.Ready) state = ARSessionState.Ready;
        }

        internal static bool IsTracking => state == ARSessionState.SessionTracking;
    }

    // The phone: where it is held (1.5 m above the floor, looking forward and 30 degrees down) and the view of its camera.
    internal static class ARDevice
    {
        internal static Pose pose = new Pose(new Vector3(0f, 1.5f, 0f), Quaternion.Euler(30f, 0f, 0f));
        internal const float FieldOfView = 60f;

        // The ray from the camera (Camera.main, else the XR origin's, else the phone's own) through a screen point.
        internal static Ray ScreenPointToRay(Vector2 screenPoint)
        {
            var cam = Camera.main;
            if (!cam) { var origin = Object.FindObjectOfType<Unity.XR.CoreUtils.XROrigin>(); if (origin) cam = origin.Camera; }
            if (cam) return cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
            float tan = Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad), aspect = (float)Screen.width / Screen.height;
            var local = new Vector3((2f * screenPoint.x / Screen.width - 1f) * tan * aspect, (2f * screenPoint.y / Screen.height - 1f) * tan, 1f);
            return new Ray(pose.position, pose.rotation * local);
        }
    }
}

namespace UnityEngine.XR.ARSubsystems
{
    public enum NotTrackingReason { None = 0, Initializing = 1, Relocalizing = 2, InsufficientLight = 3, InsufficientFeatures = 4, ExcessiveMotion = 5, Unsupported = 6 }
    public enum TrackingState { None = 0, Limited = 1, Tracking = 2 }

    [Flags]
    public enum TrackableType
    {
        None = 0, PlaneWithinPolygon = 1, PlaneWithinBounds = 2, PlaneWithinInfinity = 4, PlaneEstimated = 8, Planes = 15,
        FeaturePoint = 16, Image = 32, Face = 64, Depth = 128, AllTypes = 255
    }

    [Flags]
    public enum PlaneDetectionMode { None = 0, Horizontal = 1, Vertical = 2 }

    public enum PlaneAlignment { None = 0, HorizontalUp = 100, HorizontalDown = 101, Vertical = 200, NotAxisAligned = 300 }

    public readonly struct TrackableId : IEquatable<TrackableId>
    {
        public TrackableId(ulong subId1, ulong subId2) { this.subId1 = subId1; this.subId2 = subId2; }
        public ulong subId1 { get; }
        public ulong subId2 { get; }
        public static TrackableId invalidId => default;
        public bool Equals(TrackableId other) => subId1 == other.subId1 && subId2 == other.subId2;
        public override bool Equals(object obj) => obj is TrackableId t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(subId1, subId2);
        public static bool operator ==(TrackableId a, TrackableId b) => a.Equals(b);
        public static bool operator !=(TrackableId a, TrackableId b) => !a.Equals(b);
        public override string ToString() => subId1.ToString("X16") + "-" + subId2.ToString("X16");
    }
}
