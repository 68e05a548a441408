using RENRIVAN.HAL;
using RENRIVAN.Capture.Vessel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace RENRIVAN.Capture.Instrument
{
    /// <summary>
    /// Translates vessel content asset positions to <see cref="IStage"/> positions by the vessel's current <see cref="VesselHolderDescription"/> origin.
    /// </summary>
    /// <remarks>The translated positions are mainly used as navigation targets.</remarks>
    public class StageVesselTranslation
    {
        // Give a safety margin when calculating a position which is safe to travel at from a given origin.
        // The target is measured from the top surface of the lens, and it is moving on a wavy bottom surface - a safety margin is required.
        // Simple hack: use a fixed safety offset
        private const double FocusSafetyMarginMm = 0.5;
        /// <summary>
        /// Vessel coordinates run opposite to stage coordinates on every axis: stage = center -
        /// vessel.
        /// </summary>
        private IStage mStage;
        private VesselConfiguration mVesselConfig;
        /// <summary>
        /// Stage position of vessel zero, with any holder offset already added.
        /// </summary>
        private StagePosition mCenter;

        public VesselConfiguration VesselConfiguration => mVesselConfig;

        /// <summary>
        /// <paramref name="stage"/> position <paramref name="calibratedCenter"/> is used as the zero origin XY coordinates of the <see cref="VesselConfiguration"/>
        /// and is the current zero offset of the <see cref="StageVesselTranslation"/>.
        /// </summary>
        /// <param name="stage"></param>
        /// <param name="vessel"></param>
        /// <param name="calibratedCenter"></param>
        public StageVesselTranslation(IStage stage, VesselConfiguration vessel, StagePosition calibratedCenter)
        {
            mStage = stage;
            mVesselConfig = vessel;
            mCenter = calibratedCenter;
            // With no holder offset, the calibrated center is used unchanged as vessel zero.
            if (mVesselConfig.HolderDescription.Offset != null)
            {
                mCenter.X += mVesselConfig.HolderDescription.Offset.X;
                mCenter.Y += mVesselConfig.HolderDescription.Offset.Y;
                mCenter.Z += mVesselConfig.HolderDescription.Offset.Z;
            }
        }

        /// <summary>
        /// Offset from Holder zero, <see cref="VesselConfiguration"/> Z = 0 and origin from the constructor parameter <c>calibratedCenter</c>.
        /// The ideal focus is the bottom thickness surface at objective working distance.
        /// </summary>
        /// <param name="well"></param>
        /// <param name="objectiveWorkingDistance"></param>
        /// <returns></returns>
        public double IdealFocusOffsetHolder(VesselConfiguration.Well well, double objectiveWorkingDistance)
        {
            // Moves the well-relative focus into holder space, e.g. BottomThickness 1.0, working
            // distance 1.5, vessel Z 0.2, well Z 0.1 gives -0.5 + 0.2 + 0.1 = -0.2.
            return IdealFocusOffsetWell(well, objectiveWorkingDistance) + well.ParentVessel.Center.Z + well.Center.Z;
        }

        /// <summary>
        /// Offset from Vessel zero, <see cref="VesselConfiguration"/> Z = 0.
        /// The ideal focus is the bottom thickness surface at objective working distance.
        /// </summary>
        /// <param name="well"></param>
        /// <param name="objectiveWorkingDistance"></param>
        /// <returns></returns>
        public double IdealFocusOffsetWell(VesselConfiguration.Well well, double objectiveWorkingDistance)
        {
            // Focus is set at the bottom thickness (i.e. the bottom of the well)
            return well.Description.BottomThickness - objectiveWorkingDistance;
        }

        /// <summary>
        /// Offset from Vessel zero, <see cref="VesselConfiguration"/> Z = 0.
        /// Lens focus at this point (Z) would be safe to travel XY position.
        /// </summary>
        /// <param name="vesselPosition"></param>
        /// <returns></returns>
        public double SafeFocusOffset(Point3D vesselPosition)
        {
            // A lower vessel Z keeps the lens further from the plate, so safe values sit below the
            // surface being passed.
            VesselConfiguration.Well well = mVesselConfig.GetWellAt(vesselPosition);
            if (well != null)
            {
                // E.g. well Z 1.0 on vessel Z 0.0 gives a safe focus of 0.5.
                return well.Center.Z + well.ParentVessel.Center.Z - FocusSafetyMarginMm;
            }
            // Not in a well (ie. anywhere in the fringe or outside the vessel)
            return -FocusSafetyMarginMm;
        }

        /// <summary>
        /// Offset from Vessel zero, <see cref="VesselConfiguration"/> Z = 0.
        /// Lens focus at this point (Z) would be safe to travel XY position between origin and destination.
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="destination"></param>
        /// <returns></returns>
        public double SafeTravelFocusOffset(Point3D origin, Point3D destination)
        {
            VesselConfiguration.Well originWell = mVesselConfig.GetWellAt(origin);
            VesselConfiguration.Well destWell = mVesselConfig.GetWellAt(destination);

            // Well heights are used only when both ends are in the same well, or in one vessel
            // marked flat between wells; every other pair falls back to 0.5 below vessel zero.
            if (originWell != null && destWell != null)
            {
                // Assumes wells are flat across the wavy bottom!
                if ((originWell == destWell) ||
                    (originWell.ParentVessel == destWell.ParentVessel && originWell.ParentVessel.Description.FlatBetweenWells))
                {
                    return originWell.Center.Z + destWell.ParentVessel.Center.Z - FocusSafetyMarginMm;
                }
            }
            // Not in a well (ie. anywhere in the fringe or outside the vessel)
            return -FocusSafetyMarginMm;
        }


        /// <summary>
        /// Stage positions leading to <paramref name="destination"/> for a safe travel from <paramref name="origin"/> to the destination.
        /// </summary>
        /// <remarks>
        /// The route consists of:
        /// 1. Origin XY on safe travel Z shown by <see cref="SafeTravelFocusOffset"/>.
        /// 2. Destination XY on the same safe travel Z.
        /// 3. Destination.
        /// </remarks>
        /// <param name="origin"></param>
        /// <param name="destination"></param>
        /// <returns>Sequence of XYZ destinations in the stage.</returns>
        public IEnumerable<StagePosition> PlotSafeRoute(Point3D origin, Point3D destination)
        {
            // Waypoints are in stage coordinates and in travel order.
            List<StagePosition> route = new List<StagePosition>();
            
            // Absolute no-travel, i.e. already at the destination. Return an empty route.
            if (PositionsEqualXYZ(origin, destination))
            {
                return route;
            }
            // Clean, AxisSeparated travel, to clearly mark possible non-travel (XY or Z)

            double safeTravelZ = origin.Z;
            // Equality goes through the stage tolerance, so tiny XY differences count as no XY
            // travel.
            if (!(PositionsEqualX(origin.X, destination.X) && PositionsEqualY(origin.Y, destination.Y)))
            {
                // Travel has XY movement
                double safeAboveCurrent = SafeTravelFocusOffset(origin, destination);
                // Only a focus above the safe level is moved; an origin already lower travels at
                // its own Z.
                if (origin.Z > safeAboveCurrent)
                {
                    // Travel using XY needs fixing the focal plane first
                    safeTravelZ = safeAboveCurrent;
                    // E.g. safe 0.5, origin Z 1.2, destination Z 0.3: lowers to 0.3, travels XY
                    // and needs no final Z step.
                    if (destination.Z < safeAboveCurrent)
                    {
                        // If the target is already safer, lift/drop directly at destination
                        safeTravelZ = destination.Z;
                    }
                    // Z is changed at the origin before any XY move so the lens clears the plate
                    // while travelling.
                    route.Add(VesselConfigToStage(new Point3D(origin.X, origin.Y, safeTravelZ)));
                }
                route.Add(VesselConfigToStage(new Point3D(destination.X, destination.Y, safeTravelZ)));
            }
            // Covers pure focus moves and the final rise or drop after an XY leg at the safe Z.
            if (!PositionsEqualZ(safeTravelZ, destination.Z))
            {
                // Focus movement needed at the end
                route.Add(VesselConfigToStage(destination));
            }

            return route;
        }

        /// <summary>
        /// Return the well at current <paramref name="vesselPosition"/>.
        /// </summary>
        /// <param name="vesselPosition"></param>
        /// <returns>The well the <paramref name="vesselPosition"/> is above. If <paramref name="vesselPosition"/> is not inside a well, returns null.</returns>
        public VesselWellPosition ActiveWellPos(Point3D vesselPosition)
        {
            // Only active wells count, so a position over an inactive well returns null.
            VesselConfiguration.Well well = mVesselConfig.GetActiveWellAt(vesselPosition);
            if (well != null)
            {
                return new VesselWellPosition
                {
                    Well = well,
                    Offset = well.HolderPositionToWellOffset(vesselPosition),
                };
            }
            return null;
        }

        public bool InsideActiveArea(Point3D vesselPosition)
        {
            return mVesselConfig.GetActiveWellAt(vesselPosition) != null;
        }

        // NO particular safety applied, this is a direct translation from vessel to stage coordinates
        public StagePosition VesselConfigToStage(Point3D vesselPosition)
        {
            var position = new StagePosition();
            // E.g. center X 50 and vessel X 10 give stage X 40.
            position.X = mCenter.X - vesselPosition.X;
            position.Y = mCenter.Y - vesselPosition.Y;
            position.Z = mCenter.Z - vesselPosition.Z;
            return position;
        }

        /// <summary>
        /// Inverse of VesselConfigToStage; a round trip returns the same point.
        /// </summary>
        public Point3D StageToVesselConfig(StagePosition stage)
        {
            var point = new Point3D();
            point.X = mCenter.X - stage.X;
            point.Y = mCenter.Y - stage.Y;
            point.Z = mCenter.Z - stage.Z;
            return point;
        }
        
        /// <summary>
        /// Points are compared in stage space so the stage's own tolerance decides.
        /// </summary>
        private bool PositionsEqualXYZ(Point3D p1, Point3D p2)
        {
            StagePosition sp1 = VesselConfigToStage(p1);
            StagePosition sp2 = VesselConfigToStage(p2);
            return mStage.PositionsEqualWithinTolerance(sp1, sp2, compareZ: true);
        }

        private bool PositionsEqualX(double p1, double p2)
        {
            // The other axes are zero on both points, so only the X difference is compared.
            StagePosition sp1 = VesselConfigToStage(new Point3D(p1, 0, 0));
            StagePosition sp2 = VesselConfigToStage(new Point3D(p2, 0, 0));
            return mStage.PositionsEqualWithinTolerance(sp1, sp2, compareZ: true);
        }

        private bool PositionsEqualY(double p1, double p2)
        {
            StagePosition sp1 = VesselConfigToStage(new Point3D(0, p1, 0));
            StagePosition sp2 = VesselConfigToStage(new Point3D(0, p2, 0));
            return mStage.PositionsEqualWithinTolerance(sp1, sp2, compareZ: true);
        }

        private bool PositionsEqualZ(double p1, double p2)
        {
            StagePosition sp1 = VesselConfigToStage(new Point3D(0, 0, p1));
            StagePosition sp2 = VesselConfigToStage(new Point3D(0, 0, p2));
            return mStage.PositionsEqualWithinTolerance(sp1, sp2, compareZ: true);
        }
    }
}
