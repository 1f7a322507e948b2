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
            var sum = Vector3.zero;

            // Null or empty input returns the origin instead of dividing by a zero length.
            if (vectors == null || vectors.Length == 0)
            {
                return sum;
            }

            foreach (var vector in vectors)
            {
                sum = sum + vector;
            }

            // Arithmetic mean, so (0,0,0) and (2,4,0) give (1,2,0).
            return sum / vectors.Length;
        }
	}
}
