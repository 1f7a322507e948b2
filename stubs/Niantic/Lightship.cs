// Stand-in for Niantic Lightship ARDK (Niantic.Lightship.AR.*): the components the AR scene holds; src/ only switches them on and off.
using UnityEngine;

namespace Niantic.Lightship.AR.Meshing
{
    public class LightshipMeshingExtension : MonoBehaviour
    {
        [SerializeField] private int m_TargetFrameRate = 10;
    }
}

namespace Niantic.Lightship.AR.Semantics
{
    public class ARSemanticSegmentationManager : MonoBehaviour { }
}

namespace Niantic.Lightship.AR.Occlusion
{
    public class LightshipOcclusionExtension : MonoBehaviour { }
}

namespace Niantic.Lightship.AR.NavigationMesh
{
    public class LightshipNavMeshManager : MonoBehaviour { }
}

namespace Niantic.Lightship.AR.PersistentAnchors
{
    public class ARPersistentAnchorManager : MonoBehaviour { }
}

namespace Niantic.Lightship.AR.XRSubsystems
{
    public class XRPersistentAnchorSubsystem { }
}
