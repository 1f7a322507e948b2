// Stand-in for Unity UI Extensions (UnityEngine.UI.Extensions): the project only imports the namespace.
namespace UnityEngine.UI.Extensions
{
    public static class UIExtensionsInputManager
    {
    }
}
