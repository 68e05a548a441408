using System.Linq;

namespace RENRIVAN.HstudioNG.Utilities
{
    /// <summary>
    /// View state held as a value type. Assigning it copies every field, so editing a copy leaves
    /// the stored view unchanged. The default value has all fields zero, Zoom included.
    /// </summary>
    public struct RotationOffsetZoom
    {
        /// <summary>
        /// Rotation X Angle
        /// </summary>
        public float RotationX { get; set; }

        /// <summary>
        /// Rotation Y Angle
        /// </summary>
        public float RotationY { get; set; }

        /// <summary>
        /// Rotation Z Angle
        /// </summary>
        public float RotationZ { get; set; }

        /// <summary>
        /// Distance From Orthogonal with respect to camera X axis
        /// </summary>
        public float PanorationX { get; set; }

        /// <summary>
        /// Distance from Orthogonal with respect to camera Y axis
        /// </summary>
        public float PanorationY { get; set; }

        /// <summary>
        /// Incremental Zoom
        /// </summary>
        public float Zoom { get; set; }

        /// <summary>
        /// Distance of canera (eye) from X axis
        /// </summary>
        public float CameraOffsetX { get; set; }

        /// <summary>
        /// Distance of canera (eye) from Y axis
        /// </summary>
        public float CameraOffsetY { get; set; }

        /// <summary>
        /// Distance of canera (eye) from Z axis
        /// </summary>
        public float CameraOffsetZ { get; set; }

    }
}
