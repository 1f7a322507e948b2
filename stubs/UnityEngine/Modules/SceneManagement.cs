// Stand-in for UnityEngine.SceneManagement (Unity engine): the app is one scene, built by the Player.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
    }
}
