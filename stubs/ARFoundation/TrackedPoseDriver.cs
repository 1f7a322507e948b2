// Stand-in for the Input System's TrackedPoseDriver (UnityEngine.InputSystem.XR): moves its object (the AR camera) to the phone's pose while the AR session tracks.
using UnityEngine.XR.ARFoundation;

namespace UnityEngine.InputSystem.XR
{
    public class TrackedPoseDriver : MonoBehaviour
    {
        public enum TrackingType { RotationAndPosition, RotationOnly, PositionOnly }
        public enum UpdateType { UpdateAndBeforeRender, Update, BeforeRender }

        [SerializeField] private TrackingType m_TrackingType;
        [SerializeField] private UpdateType m_UpdateType;

        void Update()
        {
            if (!ARSession.IsTracking) return;
            if (m_TrackingType != TrackingType.RotationOnly) transform.localPosition = ARDevice.pose.position;
            if (m_TrackingType != TrackingType.PositionOnly) transform.localRotation = ARDevice.pose.rotation;
        }
    }
}
