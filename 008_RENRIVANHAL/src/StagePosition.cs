using System.Windows.Media.Media3D;

namespace RENRIVAN.HAL {
    /// <summary>
    /// A stage location, in its native coordinates. Use the X, Y, and Z properties to get/set.
    /// </summary>
    public struct StagePosition {
        /// <summary>
        /// The X coordinate of the stage, usually in encoder distances, but could be mapped to a standard unit.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// The Y coordinate of the stage, usually in encoder distances, but could be mapped to a standard unit.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// The Z coordinate of the stage, usually in encoder distances, but could be mapped to a standard unit.
        /// </summary>
        public double Z { get; set; }

        /// <summary>
        /// Create and initialize the location with given axis locations.
        /// </summary>
        public StagePosition(double x, double y, double z) {
            // All three axes are always set; as a struct, every assignment copies the whole
            // position.
            X = x; Y = y; Z = z;
        }

        public override string ToString() {
            // For example, (1.5, 2, 0) gives "1.5,2,0". Numbers use the current culture's format.
            return $"{X},{Y},{Z}";
        }

        public Point3D ToPoint() {
            // The values are copied into WPF's Point3D for 3D geometry use.
            return new Point3D(X, Y, Z);
        }
    }
}
