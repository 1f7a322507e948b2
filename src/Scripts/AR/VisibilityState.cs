/*
 * Plain flags for the visibility of point A, point B and both together.
 */
namespace App
{
    public class VisibilityState
    {
        public bool PointAVisible;
        public bool PointBVisible;
        public bool BothVisible;
    }
}
