// Stand-in for AR Foundation's trackables and managers (UnityEngine.XR.ARFoundation): once the session tracks, the device finds the floor (a plane at y=0) and meshes it; raycasts hit that floor.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARFoundation
{
    public class ARTrackable : MonoBehaviour
    {
        public TrackableId trackableId { get; internal set; }
    }

    public class ARPlane : ARTrackable
    {
        public Vector3 center => transform.position;
        public Vector3 normal => transform.up;
        public Vector2 extents { get; internal set; }
        public Vector2 size => extents * 2f;
        public PlaneAlignment alignment { get; internal set; }
    }

    public class TrackableCollection<T> : IEnumerable<T> where T : ARTrackable
    {
        readonly Dictionary<TrackableId, T> items;
        internal TrackableCollection(Dictionary<TrackableId, T> items) { this.items = items; }
        public int count => items.Count;
        public T this[TrackableId id] => items[id];
        public IEnumerator<T> GetEnumerator() => items.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public readonly struct ARPlanesChangedEventArgs
    {
        public ARPlanesChangedEventArgs(List<ARPlane> added, List<ARPlane> updated, List<ARPlane> removed) { this.added = added; this.updated = updated; this.removed = removed; }
        public List<ARPlane> added { get; }
        public List<ARPlane> updated { get; }
        public List<ARPlane> removed { get; }
    }

    public class ARPlaneManager : MonoBehaviour
    {
        internal static readonly TrackableId FloorId = new TrackableId(0x464C4F4F52UL, 1);
        const float FloorHalfSize = 2.5f;

        [SerializeField] private GameObject m_PlanePrefab;
        [SerializeField] private PlaneDetectionMode m_DetectionMode = PlaneDetectionMode.Horizontal | PlaneDetectionMode.Vertical;
        readonly Dictionary<TrackableId, ARPlane> planes = new Dictionary<TrackableId, ARPlane>();

        public event Action<ARPlanesChangedEventArgs> planesChanged;
        public TrackableCollection<ARPlane> trackables => new TrackableCollection<ARPlane>(planes);

        public ARPlane GetPlane(TrackableId trackableId) => planes.TryGetValue(trackableId, out var p) ? p : null;


        /// <summary>
        /// Unlike AR Foundation, which reports the planes its XR subsystem detects, this adds one
        /// fixed 5 by 5 horizontal plane at the origin on the first tracking frame and removes it
        /// whenever tracking stops; with Horizontal detection off, no plane ever appears.
        /// </summary>
        void Update()
        {
            if (!ARSession.IsTracking)
            {
                if (planes.Count == 0) return;
                var removed = new List<ARPlane>(planes.Values);
                planes.Clear();
                planesChanged?.Invoke(new ARPlanesChangedEventArgs(new List<ARPlane>(), new List<ARPlane>(), removed));
                foreach (var p in removed) Destroy(p.gameObject);
                return;
            }
            if (planes.Count > 0 || (m_DetectionMode & PlaneDetectionMode.Horizontal) == 0) return;

            var go = m_PlanePrefab ? Instantiate(m_PlanePrefab) : new GameObject();
            go.name = "ARPlane " + FloorId;
            go.transform.SetParent(TrackablesParent(this), false);
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;
            var plane = go.GetComponent<ARPlane>() ?? go.AddComponent<ARPlane>();
            plane.trackableId = FloorId;
            plane.extents = new Vector2(FloorHalfSize, FloorHalfSize);
            plane.alignment = PlaneAlignment.HorizontalUp;
            planes[FloorId] = plane;
            planesChanged?.Invoke(new ARPlanesChangedEventArgs(new List<ARPlane> { plane }, new List<ARPlane>(), new List<ARPlane>()));
        }

        internal static Transform TrackablesParent(Component manager)
        {
            var origin = manager.GetComponentInParent<Unity.XR.CoreUtils.XROrigin>();
            return origin && origin.TrackablesParent ? origin.TrackablesParent : manager.transform;
        }
    }

    public readonly struct ARRaycastHit
    {
        public ARRaycastHit(TrackableId trackableId, Pose pose, float distance, TrackableType hitType, ARTrackable trackable)
        { this.trackableId = trackableId; this.pose = pose; this.distance = distance; this.hitType = hitType; this.trackable = trackable; }
        public TrackableId trackableId { get; }
        public Pose pose { get; }
        public float distance { get; }
        public TrackableType hitType { get; }
        public ARTrackable trackable { get; }
    }

    // Casts against the floor the device sees: the plane y = 0, while the session tracks.
    public class ARRaycastManager : MonoBehaviour
    {
        public bool Raycast(Vector2 screenPoint, List<ARRaycastHit> hitResults, TrackableType trackableTypes = TrackableType.AllTypes)
            => Raycast(ARDevice.ScreenPointToRay(screenPoint), hitResults, trackableTypes);

        public bool Raycast(Ray ray, List<ARRaycastHit> hitResults, TrackableType trackableTypes = TrackableType.AllTypes)
        {
            hitResults.Clear();
            if (!ARSession.IsTracking || (trackableTypes & TrackableType.Planes) == 0 || ray.direction.y >= 0f || ray.origin.y <= 0f) return false;
            // Unlike AR Foundation, which casts against detected trackables, this intersects the
            // plane y = 0 directly and gives at most one hit; a ray starting at height 1.5 with
            // direction y -0.5 hits at distance 3.
            float distance = -ray.origin.y / ray.direction.y;
            var point = ray.GetPoint(distance);
            point.y = 0f;
            var manager = FindObjectOfType<ARPlaneManager>();
            var plane = manager ? manager.GetPlane(ARPlaneManager.FloorId) : null;
            TrackableType type;
            if (plane && Mathf.Abs(point.x) <= plane.extents.x && Mathf.Abs(point.z) <= plane.extents.y && (trackableTypes & (TrackableType.PlaneWithinPolygon | TrackableType.PlaneWithinBounds)) != 0)
                type = (trackableTypes & TrackableType.PlaneWithinPolygon) != 0 ? TrackableType.PlaneWithinPolygon : TrackableType.PlaneWithinBounds;
            else if (plane && (trackableTypes & TrackableType.PlaneWithinInfinity) != 0) type = TrackableType.PlaneWithinInfinity;
            else if ((trackableTypes & TrackableType.PlaneEstimated) != 0) type = TrackableType.PlaneEstimated;
            else return false;
            var id = type == TrackableType.PlaneEstimated ? TrackableId.invalidId : ARPlaneManager.FloorId;
            hitResults.Add(new ARRaycastHit(id, new Pose(point, Quaternion.identity), distance, type, type == TrackableType.PlaneEstimated ? null : plane));
            return true;
        }
    }

    public readonly struct ARMeshesChangedEventArgs
    {
        public ARMeshesChangedEventArgs(List<MeshFilter> added, List<MeshFilter> updated, List<MeshFilter> removed) { this.added = added; this.updated = updated; this.removed = removed; }
        public List<MeshFilter> added { get; }
        public List<MeshFilter> updated { get; }
        public List<MeshFilter> removed { get; }
    }

    // Meshes what the device sees: the floor of a room (20 m across, at y=0), as one mesh with its collider a few frames after tracking starts.
    public class ARMeshManager : MonoBehaviour
    {
        const float FloorHalfSize = 10f;
        [SerializeField] private MeshFilter m_MeshPrefab;
        [SerializeField] private float m_Density = 0.5f;
        readonly List<MeshFilter> list = new List<MeshFilter>();

        public event Action<ARMeshesChangedEventArgs> meshesChanged;
        public IList<MeshFilter> meshes => list;

        public void DestroyAllMeshes()
        {
            foreach (var m in list) if (m) Destroy(m.gameObject);
            list.Clear();
        }

        void Update()
        {
            if (!ARSession.IsTracking)
            {
                if (list.Count == 0) return;
                var removed = new List<MeshFilter>(list);
                DestroyAllMeshes();
                meshesChanged?.Invoke(new ARMeshesChangedEventArgs(new List<MeshFilter>(), new List<MeshFilter>(), removed));
                return;
            }
            if (list.Count > 0) return;
            // Unlike AR Foundation, which builds meshes from its meshing subsystem, this makes a
            // single flat quad with a MeshCollider as soon as tracking holds; m_Density is
            // ignored.
            var filter = m_MeshPrefab ? Instantiate(m_MeshPrefab) : new GameObject().AddComponent<MeshFilter>();
            filter.gameObject.name = "Mesh " + ARPlaneManager.FloorId;
            filter.transform.SetParent(ARPlaneManager.TrackablesParent(this), false);
            filter.sharedMesh = new Mesh
            {
                name = "Mesh " + ARPlaneManager.FloorId,
                vertices = new[] { new Vector3(-FloorHalfSize, 0f, -FloorHalfSize), new Vector3(-FloorHalfSize, 0f, FloorHalfSize), new Vector3(FloorHalfSize, 0f, FloorHalfSize), new Vector3(FloorHalfSize, 0f, -FloorHalfSize) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            var collider = filter.GetComponent<MeshCollider>() ?? filter.gameObject.AddComponent<MeshCollider>();
            collider.sharedMesh = filter.sharedMesh;
            list.Add(filter);
            meshesChanged?.Invoke(new ARMeshesChangedEventArgs(new List<MeshFilter> { filter }, new List<MeshFilter>(), new List<MeshFilter>()));
        }
    }

    public enum CameraFacingDirection { None = 0, World = 1, User = 2 }

    public struct ARCameraFrameEventArgs
    {
        public long? timestampNs { get; set; }
    }

    // The phone's back camera: a frame each update while the session tracks.
    public class ARCameraManager : MonoBehaviour
    {
        [SerializeField] private CameraFacingDirection m_FacingDirection = CameraFacingDirection.World;
        [SerializeField] private bool m_AutoFocus = true;
        public event Action<ARCameraFrameEventArgs> frameReceived;

        void Update()
        {
            // AR Foundation fires this for each camera image, with more frame data; here it fires
            // every Update while tracking, with only a timestamp taken from game time, and the
            // facing direction and autofocus settings have no effect.
            if (ARSession.IsTracking) frameReceived?.Invoke(new ARCameraFrameEventArgs { timestampNs = (long)(Time.timeAsDouble * 1e9) });
        }
    }

    // Draws the camera image behind the scene (nothing is drawn here).
    public class ARCameraBackground : MonoBehaviour
    {
        [SerializeField] private bool m_UseCustomMaterial;
        [SerializeField] private Material m_CustomMaterial;
    }

    // Routes the device's pose to the Input System (TrackedPoseDriver reads the device directly here).
    public class ARInputManager : MonoBehaviour { }
}
