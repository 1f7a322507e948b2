// Stand-in for XR Core Utils' XROrigin (Unity.XR.CoreUtils): the rig whose camera is the phone; trackables are put under its Trackables object.
using UnityEngine;

namespace Unity.XR.CoreUtils
{
    public class XROrigin : MonoBehaviour
    {
        public enum TrackingOriginMode { NotSpecified, Device, Floor }

        [SerializeField] private Camera m_Camera;
        [SerializeField] private GameObject m_OriginBaseGameObject;
        [SerializeField] private GameObject m_CameraFloorOffsetObject;
        [SerializeField] private TrackingOriginMode m_RequestedTrackingOriginMode;
        [SerializeField] private float m_CameraYOffset = 1.1176f;

        public Camera Camera { get => m_Camera; set => m_Camera = value; }
        public GameObject Origin { get => m_OriginBaseGameObject ? m_OriginBaseGameObject : gameObject; set => m_OriginBaseGameObject = value; }
        public Transform TrackablesParent { get; private set; }

        // The rig's camera is the phone's: it carries the TrackedPoseDriver that moves it (added here when the scene lacks it).
        void Awake()
        {
            if (m_Camera && !m_Camera.GetComponent<UnityEngine.InputSystem.XR.TrackedPoseDriver>()) m_Camera.gameObject.AddComponent<UnityEngine.InputSystem.XR.TrackedPoseDriver>();
            var trackables = new GameObject("Trackables");
            trackables.transform.SetParent(Origin.transform, false);
            TrackablesParent = trackables.transform;
        }
    }
}
