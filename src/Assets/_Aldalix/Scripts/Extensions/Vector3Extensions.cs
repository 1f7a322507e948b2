using UnityEngine;

namespace Aldalix
{
    /// <summary>
    /// UnityEngine.Vector3 helper methods
    /// </summary>
	public static class Vector3Utility
	{
        /// <summary>
        /// Calculate the center of multiple vector3 points
        /// </summary>
        /// <param name="vectors"></param>
        /// <returns></returns>
        public static Vector3 CenterOfVectors(Vector3[] vectors)
        {
            var flipVector = Vector3.zero;

            if (vectors == null || vectors.Length == 0)
            {
                return flipVector;
            }

            foreach (var vector in vectors)
            {
                flipVector = flipVector + vector;
            }

            return flipVector / vectors.Length;
        }
	}
}
