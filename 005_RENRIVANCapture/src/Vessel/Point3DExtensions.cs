using System.Windows;
using System.Windows.Media.Media3D;

namespace RENRIVAN.Capture.Vessel
{
    public static class Point3DExtensions
    {
        /// <summary>
        /// The point projected onto the XY plane; Z is dropped.
        /// </summary>
        public static Point XY(this Point3D point)
        {
            return new Point(point.X, point.Y);
        }
    }
}
