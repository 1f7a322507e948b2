// Stand-in for AR Foundation's AROcclusionManager (UnityEngine.XR.ARFoundation): the depth modes asked for are the ones in use while enabled.
using UnityEngine.XR.ARSubsystems;

namespace UnityEngine.XR.ARFoundation
{
    public class AROcclusionManager : MonoBehaviour
    {
        [SerializeField] private EnvironmentDepthMode m_EnvironmentDepthMode = EnvironmentDepthMode.Fastest;
        [SerializeField] private OcclusionPreferenceMode m_OcclusionPreferenceMode = OcclusionPreferenceMode.PreferEnvironmentOcclusion;
    }
}

namespace UnityEngine.XR.ARSubsystems
{
    public enum EnvironmentDepthMode { Disabled = 0, Fastest = 1, Medium = 2, Best = 3 }
    public enum OcclusionPreferenceMode { PreferEnvironmentOcclusion = 0, PreferHumanOcclusion = 1, NoOcclusion = 2 }
}
