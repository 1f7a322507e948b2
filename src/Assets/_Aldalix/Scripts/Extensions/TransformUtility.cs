using UnityEngine;

namespace Aldalix
{
    /// <summary>
    /// UnityEngine.Transform helper methods
    /// </summary>
    public static class TransformUtility
    {
        /// <summary>
        /// Find a child with the given name anywhere below the parent (depth first)
        /// </summary>
        public static Transform FindDeepChild(this Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name)
                    return child;

                var found = child.FindDeepChild(name);
                if (found != null)
                    return found;
            }

            return null;
        }
    }
}
