using UnityEngine;
using UnityEngine.Animations;

namespace Aldalix
{
    /// <summary>
    /// World rotation and coordinate helper methods
    /// </summary>
    public static class WorldUtility
    {
        /// <summary>
        /// Flip a quaternion against the specified axis
        /// </summary>
        /// <param name="rotation"></param>
        /// <param name="axis"></param>
        /// <returns></returns>
        public static Quaternion FlipRotation(Quaternion rotation, Axis axis)
        {
            var rotStruct = Quaternion.identity;

            switch (axis)
            {
                case Axis.X:
                    rotStruct = new Quaternion(-rotation.x, rotation.y, rotation.z, -rotation.w);
                    break;
                case Axis.Y:
                    rotStruct = new Quaternion(rotation.x, -rotation.y, rotation.z, -rotation.w);
                    break;
                case Axis.Z:
                    rotStruct = new Quaternion(rotation.x, rotation.y, -rotation.z, -rotation.w);
                    break;
            }

            return rotStruct;
        }

        /// <summary>
        /// Convert unity's left handed coordinates into real-world right handed values
        /// </summary>
        /// <param name="rotation"></param>
        /// <returns></returns>
        public static Quaternion ConvertToLeftHandedCoordinates(Quaternion rotation)
        {
            return FlipRotation(rotation, Axis.X);
        }

        /// <summary>
        /// Convert unity's left handed coordinates into real-world right handed values
        /// </summary>
        /// <param name="vector3"></param>
        /// <returns></returns>
        public static Vector3 ConvertToLeftHandedCoordinates(Vector3 vector3)
        {
            return new Vector3(-vector3.x, vector3.y, vector3.z);
        }
    }
}
