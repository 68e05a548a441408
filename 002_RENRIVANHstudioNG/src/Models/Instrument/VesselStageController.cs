/*
 * Drives a motorized stage in vessel coordinates along safe multi-point routes. A Goto method
 * turns a vessel target into a stack of stage waypoints from the translation's route planner and
 * sets the first as the stage target. Each stage PropertyChanged event then advances to the next
 * waypoint once the stage reports being in position. A route ends when the stack is empty and the
 * stage is in position, or is abandoned when someone else changes the stage target. Listeners are
 * told of target, actual and in-position changes.
 */
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HstudioNG.Models.Vessel;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Capture.Vessel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace RENRIVAN.HstudioNG.Models.Instrument
{
    public class VesselStageController : IDisposable
    {
        /// <summary>
        /// Route holds the waypoints not yet sent to the stage, next one on top; CurrentTarget is
        /// the waypoint last sent, used to spot outside target changes.
        /// </summary>
        struct VesselMovement { public Point3D Destination; public bool Finished; public Stack<StagePosition> Route; public StagePosition CurrentTarget; }
        private IStage mStage;
        private VesselMovement mVesselMove;
        private StageVesselTranslation mTranslation;
        private double mObjectiveWorkingDistanceMm;
        /// <summary>
        /// True while this class itself writes the stage target, so the change events it triggers
        /// are not taken for an outside interruption.
        /// </summary>
        private bool mSettingTarget;
        public bool AllowDestinationOutsideActiveArea
        {
            get;
            set;
        }
        public event Action TargetChanged;
        public event Action ActualChanged;
        public event Action<bool> InPosition;

        public VesselStageController(IStage stage, StageVesselTranslation vesselTranslation, double objectiveWorkingDistanceMm)
        {
            mStage = stage;
            mTranslation = vesselTranslation;
            mObjectiveWorkingDistanceMm = objectiveWorkingDistanceMm;
            mVesselMove.Finished = true;
            mVesselMove.Route = new Stack<StagePosition>();
            mStage.PropertyChanged += HandleStagePropertyChanged;
        }

        public void Dispose()
        {
            mStage.PropertyChanged -= HandleStagePropertyChanged;
            // Marks any route in progress as finished, so IsInPosition no longer waits on it.
            mVesselMove.Finished = true;
        }

        public void GotoVesselPositionXY(Point offsetXY, bool idealFocus)
        {
            Point3D target = new Point3D(offsetXY.X, offsetXY.Y, 0);
            // Outside the active area the call does nothing unless
            // AllowDestinationOutsideActiveArea is set.
            if (!AllowDestinationOutsideActiveArea && !mTranslation.InsideActiveArea(target))
            {
                return;
            }

            // With idealFocus, Z is the well's ideal focus for the objective when the point is in
            // a well, otherwise the safe focus offset; without it the current target Z is kept,
            // which during a route is the route's final Z.
            if (idealFocus)
            {
                VesselWellPosition ideal = mTranslation.ActiveWellPos(target);
                if (ideal != null)
                {
                    target.Z = mTranslation.IdealFocusOffsetHolder(ideal.Well, mObjectiveWorkingDistanceMm);
                }
                else
                {
                    target.Z = mTranslation.SafeFocusOffset(target);
                }
            }
            else
            {
                target.Z = GetVesselTarget().Z;
            }

            VesselMoveTo(target);
        }

        public void GotoVesselWellPosition(VesselWellPosition position)
        {
            if (position == null)
            {
                return;
            }

            if (!AllowDestinationOutsideActiveArea && !mTranslation.InsideActiveArea(position.OffsetInHolder))
            {
                return;
            }

            VesselMoveTo(position.OffsetInHolder);
        }

        public void GotoVesselCenterXY()
        {
            Point3D actual = GetVesselActual();
            VesselMoveTo(new Point3D(0.0, 0.0, actual.Z));
        }

        public void GotoVesselZeroFocus()
        {
            Point3D actual = GetVesselActual();
            VesselMoveTo(new Point3D(actual.X, actual.Y, 0.0));
        }

        public void GotoWellZeroFocus()
        {
            VesselWellPosition actual = GetActualVesselWellPosition();
            if (actual != null)
            {
                // The well-relative Z is set to 0 while its XY is kept.
                actual.Offset = new Point3D(actual.Offset.X, actual.Offset.Y, 0.0);
                VesselMoveTo(actual.OffsetInHolder);
            }
        }

        public Point GetActualVesselPositionXY()
        {
            return GetVesselActual().XY();
        }

        public Point GetTargetVesselPositionXY()
        {
            return GetVesselTarget().XY();
        }

        public VesselWellPosition GetActualVesselWellPosition()
        {
            return mTranslation.ActiveWellPos(GetVesselActual());
        }

        public VesselWellPosition GetTargetVesselWellPosition()
        {
            return mTranslation.ActiveWellPos(GetVesselTarget());
        }

        public bool IsInPosition()
        {
            return mVesselMove.Finished && mStage.InPosition;
        }
        public bool IsInPositionAt(VesselWellPosition position, bool compareZ = true)
        {
            if (position != null && IsInPosition())
            {
                StagePosition targetStage = mTranslation.VesselConfigToStage(position.OffsetInHolder);
                return mStage.PositionsEqualWithinTolerance(mStage.CurrentPosition, targetStage, compareZ);
            }
            return false;
        }

        private void VesselMoveTo(Point3D destination)
        {
            Point3D currentPosition = mTranslation.StageToVesselConfig(mStage.CurrentPosition);
            mVesselMove.Destination = destination;
            // The planner lists waypoints in travel order; reversing before filling the stack puts
            // the first waypoint on top for Pop.
            mVesselMove.Route = new Stack<StagePosition>(mTranslation.PlotSafeRoute(currentPosition, destination).Reverse());
            mVesselMove.Finished = false;
            VesselMoveNextInRoute();

            // For an empty route with the stage already in position this reports true at once.
            InPosition?.Invoke(IsInPosition());
        }

        private void VesselMoveNextInRoute()
        {
            if (mVesselMove.Route.Any())
            {
                // Move to next pole in the route
                mSettingTarget = true;
                // Waypoints keep being popped while the stage still reports in position right
                // after a target is set, so ones needing no movement are skipped; at least one is
                // always sent.
                do
                {
                    mStage.TargetPosition = mVesselMove.Route.Pop();
                }
                while (mStage.InPosition && mVesselMove.Route.Any());
                mVesselMove.CurrentTarget = mStage.TargetPosition;
                mSettingTarget = false;
                Console.WriteLine($"Set target {mVesselMove.CurrentTarget}  (remain: {mVesselMove.Route.Count})");
            }
            // True here only with an empty stack, because the loop above stops early only when the
            // stage is moving.
            if (mStage.InPosition)
            {
                Console.WriteLine("Finished");
                mVesselMove.Finished = true;
            }
        }

        private void VesselMoveEvaluate()
        {
            // Events raised while this class sets the target are ignored; the step that set it
            // handles progress itself.
            if (mSettingTarget)
            {
                return;
            }
            if (!mStage.TargetPosition.Equals(mVesselMove.CurrentTarget))
            {
                // Something set other target to stage. Cancel ongoing movement.
                mVesselMove.Finished = true;
                return;
            }

            if (mStage.InPosition)
            {
                VesselMoveNextInRoute();
            }
        }

        /// <summary>
        /// Both property changes re-check the route before notifying, so listeners get InPosition
        /// only after the next waypoint has been issued.
        /// </summary>
        private void HandleStagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentPosition")
            {
                // Actual position was changed
                if (!mVesselMove.Finished)
                {
                    VesselMoveEvaluate();
                }
                ActualChanged?.Invoke();
                InPosition?.Invoke(IsInPosition());
            }
            else if (e.PropertyName == "TargetPosition")
            {
                // Target position was changed
                if (!mVesselMove.Finished)
                {
                    VesselMoveEvaluate();
                }
                TargetChanged?.Invoke();
                InPosition?.Invoke(IsInPosition());
            }
        }

        private Point3D GetVesselTarget()
        {
            // During a route this gives the final destination rather than the waypoint the stage
            // is heading to.
            return (mVesselMove.Finished) ? mTranslation.StageToVesselConfig(mStage.TargetPosition) : mVesselMove.Destination;
        }

        private Point3D GetVesselActual()
        {
            return mTranslation.StageToVesselConfig(mStage.CurrentPosition);
        }
    }
}
