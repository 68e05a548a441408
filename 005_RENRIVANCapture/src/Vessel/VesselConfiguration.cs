/*
 * Models the vessels placed on a sample holder and finds which vessel or well lies under a holder
 * position. A VesselConfiguration owns Vessels, each Vessel owns Wells, and each Well and Vessel
 * points back to its parent. The hit tests walk the lists in order, move the holder point into the
 * candidate's local frame and test it against that candidate's geometry. A well's Center is
 * relative to its vessel's Center, so ParentVessel must be set before any conversion.
 */
using RENRIVAN.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace RENRIVAN.Capture.Vessel
{
    /// <summary>
    /// Top-level object that describes a vessel configuration on the sample holder
    /// </summary>
    public class VesselConfiguration
    {
        public Guid GUID { get; set; }
        public string Name { get; set; }
        public List<string> Aliases { get; set; }
        /// <summary>
        /// All vessels that are on the holder at the same time
        /// </summary>
        public List<Vessel> Vessels { get; set; }
        public VesselHolderDescription HolderDescription { get; set; }
        public Dictionary<int, string> LegacyWellIDToWellName { get; set; }
        public bool Internal { get; set; }

        /// <summary>
        /// Lazily yields the wells of each vessel in turn, in list order. Because it is an
        /// iterator, each call walks the current lists again, so wells added later are seen.
        /// </summary>
        public IEnumerable<Well> GetAllWells()
        {
            foreach (Vessel vessel in Vessels)
            {
                foreach (Well well in vessel.Wells)
                {
                    yield return well;
                }
            }
        }

        /// <summary>
        /// Returns the first well, in GetAllWells order, whose description outline contains the
        /// point, or null if none does. With zero tolerance the test is exact, and where outlines
        /// overlap the earlier well wins.
        /// </summary>
        public Well GetWellAt(Point3D holderPosition)
        {
            foreach (Well well in GetAllWells())
            {
                Point3D wellPoint = well.HolderPositionToWellOffset(holderPosition);
                if (well.Description.Outline.FillContains(wellPoint.XY(), 0.0, System.Windows.Media.ToleranceType.Absolute))
                {
                    return well;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the same search as GetWellAt but tests the instance's own ActiveArea instead of the
        /// shared description outline. A point can therefore fall inside a well's outline yet miss
        /// its active area.
        /// </summary>
        public Well GetActiveWellAt(Point3D holderPosition)
        {
            foreach (Well well in GetAllWells())
            {
                Point3D wellPoint = well.HolderPositionToWellOffset(holderPosition);
                if (well.ActiveArea.FillContains(wellPoint.XY(), 0.0, System.Windows.Media.ToleranceType.Absolute))
                {
                    return well;
                }
            }
            return null;
        }

        public Vessel GetVesselAt(Point3D holderPosition)
        {
            foreach (Vessel vessel in Vessels)
            {
                // Only the vessel's center is subtracted here. The first vessel whose outline
                // contains the point is returned, or null if none does.
                Point3D vesselPoint = vessel.HolderPositionToVesselOffset(holderPosition);
                if (vessel.Description.Outline.FillContains(vesselPoint.XY(), 0.0, System.Windows.Media.ToleranceType.Absolute))
                {
                    return vessel;
                }
            }
            return null;
        }

        public int GetNumberOfWellRows()
        {
            // The grid size comes from the total well count across all vessels, not from well
            // positions. For example, 96 wells give 8 rows and 24 give 4, while an unlisted count
            // such as 12 gives 0.
            switch (GetAllWells().Count())
            {
                case 1:
                case 3:
                    return 1;

                case 4:
                case 6:
                    return 2;

                case 24:
                    return 4;

                case 96:
                    return 8;

                default:
                    return 0;
            }
        }

        public int GetNumberOfWellColumns()
        {
            // Pairs with GetNumberOfWellRows: 96 wells give 12 columns (8 x 12), 6 give 3 (2 x 3)
            // and 3 give 3 (1 x 3). Unlisted counts give 0.
            switch (GetAllWells().Count())
            {
                case 1:
                    return 1;

                case 3:
                case 6:
                    return 3;

                case 4:
                    return 2;

                case 24:
                    return 6;

                case 96:
                    return 12;

                default:
                    return 0;
            }
        }

        public class Well
        {
            public int ID { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// This is an offset from the parent vessel's Center, not an absolute holder position.
            /// </summary>
            public Point3D Center { get; set; }
            public System.Windows.Media.Geometry ActiveArea { get; set; }

            public VesselDescription.Well Description { get; set; }
            public Vessel ParentVessel { get; set; }

            public override string ToString()
            {
                return Name;
            }

            /// <summary>
            /// Translates a point in (absoulte) HolderPosition to a well-offset point (0,0,0 is center of target well)
            /// </summary>
            /// <param name="holderPosition"></param>
            /// <returns></returns>
            public Point3D HolderPositionToWellOffset(Point3D holderPosition)
            {
                // Point3D is a value type, so retVal is a copy and the caller's point is
                // unchanged. Example: with a vessel center of (10,20,0) and a well center of
                // (2,3,0), the holder point (13,24,1) becomes the offset (1,1,1).
                Point3D retVal = holderPosition;
                retVal.X -= ParentVessel.Center.X + Center.X;
                retVal.Y -= ParentVessel.Center.Y + Center.Y;
                retVal.Z -= ParentVessel.Center.Z + Center.Z;
                return retVal;
            }

            /// <summary>
            /// Translates a well-offset point (0,0,0 is center of target well) to an (absoulte) HolderPosition
            /// </summary>
            /// <param name="wellOffset">a point relative to the well itself, with 0,0,0 being te well center</param>
            /// <returns></returns>
            public Point3D WellOffsetToHolderPosition(Point3D wellOffset)
            {
                // This is the inverse of HolderPositionToWellOffset: with the same centers, the
                // offset (1,1,1) maps back to (13,24,1).
                Point3D retVal = wellOffset;
                retVal.X += ParentVessel.Center.X + Center.X;
                retVal.Y += ParentVessel.Center.Y + Center.Y;
                retVal.Z += ParentVessel.Center.Z + Center.Z;
                return retVal;
            }
        }

        public class Vessel
        {
            public string Name { get; set; }
            public Point3D Center { get; set; }
            public List<Well> Wells { get; set; }
            public bool UsesLid { get; set; }
            public VesselDescription Description { get; set; }
            public VesselConfiguration ParentConfig { get; set; }
            
            /// <summary>
            /// Translates a point in (absoulte) HolderPosition to a vessel-offset point (0,0,0 is center of target vessel)
            /// </summary>
            /// <param name="holderPosition"></param>
            /// <returns></returns>
            public Point3D HolderPositionToVesselOffset(Point3D holderPosition)
            {
                Point3D retVal = holderPosition;
                // Only this vessel's Center is subtracted, because vessel centers are already in
                // holder coordinates.
                retVal.X -= Center.X;
                retVal.Y -= Center.Y;
                retVal.Z -= Center.Z;
                return retVal;
            }
        }
    }
}
