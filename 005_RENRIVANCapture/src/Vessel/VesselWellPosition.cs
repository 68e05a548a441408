/*
 * Identifies a spot inside a well as an Offset from the well centre. It converts that spot to
 * vessel coordinates by adding the well centre, and to holder coordinates by also adding the
 * parent vessel centre. Example: Offset (1,0,0), well centre (4.5,9,0) and vessel centre (20,30,2)
 * give (5.5,9,0) in the vessel and (25.5,39,2) in the holder.
 */
namespace RENRIVAN.Capture.Vessel
{
    public class VesselWellPosition
    {
        public VesselConfiguration.Well Well { get; set; }

        public System.Windows.Media.Media3D.Point3D Offset { get; set; }

        public System.Windows.Media.Media3D.Point3D OffsetInVessel
        {
            get
            {
                return new System.Windows.Media.Media3D.Point3D
                {
                    X = this.Offset.X + this.Well.Center.X,
                    Y = this.Offset.Y + this.Well.Center.Y,
                    Z = this.Offset.Z + this.Well.Center.Z
                };
            }
        }

        public System.Windows.Media.Media3D.Point3D OffsetInHolder
        {
            get
            {
                return new System.Windows.Media.Media3D.Point3D
                {
                    X = this.Offset.X + this.Well.Center.X + this.Well.ParentVessel.Center.X,
                    Y = this.Offset.Y + this.Well.Center.Y + this.Well.ParentVessel.Center.Y,
                    Z = this.Offset.Z + this.Well.Center.Z + this.Well.ParentVessel.Center.Z
                };
            }
        }

        /// <summary>
        /// Requires the same Well object by reference and an equal Offset, where Point3D ==
        /// compares coordinates; a null argument gives false.
        /// </summary>
        public bool IdenticalTo(VesselWellPosition position)
        {
            return position != null && (object)Well == (object)position.Well && Offset == position.Offset;
        }
    }
}
