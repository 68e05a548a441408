/*
 * Builds fixed step plans for the automation runner and starts them. Each class fills the root
 * step list with one homing step followed by one repeat step whose substeps are positioning and
 * delay steps. Start rebuilds the plan through Create on every call, so property changes made
 * between runs take effect on the next run. The burn-in variants loop until stopped or until the
 * maximum duration elapses, moving one axis at a time between its minimum and maximum;
 * SimpleTableTransportPosition and SimpleTableTakeAppartPosition make a single pass to fixed
 * positions.
 */
using RENRIVAN.Hardware.Trinamic5031;
using System;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// An object that performs a predefined automated test cycle on the motorized
    /// stage tables.
    /// </summary>
    public class SimpleTableBurnInAutomation : Automation
    {
        /// <summary>
        /// Target positions in the motor's own units, passed to SetTargetPos; each positioning step
        /// waits until the reported Position equals the value exactly, so an unreachable target
        /// keeps the run waiting until it is stopped.
        /// </summary>
        public int MinX { get; set; }
        public int MinY { get; set; }
        public int MinZ { get; set; }
        public int MaxX { get; set; }
        public int MaxY { get; set; }
        public int MaxZ { get; set; }
        /// <summary>
        /// Pause after each lap; zero or a negative value gives no wait, because the delay step's
        /// deadline is then not in the future.
        /// </summary>
        public int DownDelayMs { get; set; }
        /// <summary>
        /// Random speed range for every positioning step, drawn anew on each move; for example 100
        /// and 200 give a speed from 100 to 200 inclusive. If SpeedMax is below SpeedMin or either
        /// is negative, the step uses its default Speed.
        /// </summary>
        public int SpeedMin { get; set; }
        public int SpeedMax { get; set; }

        /// <summary>
        /// Create runs before base.Start takes the lock and checks Table and IsStarted, so the step
        /// list is replaced before those checks.
        /// </summary>
        public override void Start()
        {
            // Create the steps for the performance run
            Create();

            // and start.
            base.Start();
        }

        /// <summary>
        /// Homing waits until every homed axis reports standstill; each positioning step then waits
        /// for its target, so the axes move one after another, never together.
        /// </summary>
        public virtual void Create()
        {
            var homeStep = new HomingStep()
            {
                HomeX = true,
                HomeY = true,
                HomeZ = true
            };

            // The repeat step loops until Stop or the MaximumDurationSeconds timer sets IsStopped.
            var mainRepeat = new AutomationRepeatStep();
            // Loop indefinitely
            mainRepeat.Repetitions = 0;
            // No pause between repetitions.
            mainRepeat.RepeatRateSeconds = 0;

            // Printed once while the plan is built, not on every lap; the repeat step logs its own
            // count after each pass.
            Console.WriteLine("Automation: Starting new lap\n- - - - - - - - - - - - - -\n");
            // Move max X
            mainRepeat.Steps.Add(new PositioningStep() { PosX = MaxX, SpeedMin = SpeedMin, SpeedMax = SpeedMax });
            // min X
            mainRepeat.Steps.Add(new PositioningStep() { PosX = MinX, SpeedMin = SpeedMin, SpeedMax = SpeedMax });

            // Move max Y
            mainRepeat.Steps.Add(new PositioningStep() { PosY = MaxY, SpeedMin = SpeedMin, SpeedMax = SpeedMax });
            // min Y
            mainRepeat.Steps.Add(new PositioningStep() { PosY = MinY, SpeedMin = SpeedMin, SpeedMax = SpeedMax });

            // Move max Z
            mainRepeat.Steps.Add(new PositioningStep() { PosZ = MaxZ, SpeedMin = SpeedMin, SpeedMax = SpeedMax });
            // min Z
            mainRepeat.Steps.Add(new PositioningStep() { PosZ = MinZ, SpeedMin = SpeedMin, SpeedMax = SpeedMax });

            // Wait
            mainRepeat.Steps.Add(new DelayStep() { DelayMs = DownDelayMs });

            // Clear drops the steps of an earlier Create so a repeated start does not append a
            // second plan.
            Clear();
            AddStep(homeStep);
            AddStep(mainRepeat);
        }

    }

    public class SimpleTableBurnInXAutomation : SimpleTableBurnInAutomation
    {
        /// <summary>
        /// Same plan limited to X: HomeY and HomeZ keep their default false, so only X is homed and
        /// waited on.
        /// </summary>
        public override void Create()
        {
            var homeStep = new HomingStep()
            {
                HomeX = true
            };

            var mainRepeat = new AutomationRepeatStep();
            // Loop indefinitely
            mainRepeat.Repetitions = 0;
            // No pause between repetitions.
            mainRepeat.RepeatRateSeconds = 0;

            Console.WriteLine("Automation: Starting new lap for the X-axis\n- - - - - - - - - - - - - -\n");
            // Move max X
            mainRepeat.Steps.Add(new PositioningStep() { PosX = MaxX, SpeedMin = SpeedMin, SpeedMax = SpeedMax });
            // min X
            mainRepeat.Steps.Add(new PositioningStep() { PosX = MinX, SpeedMin = SpeedMin, SpeedMax = SpeedMax });

            // Wait
            mainRepeat.Steps.Add(new DelayStep() { DelayMs = DownDelayMs });

            Clear();
            AddStep(homeStep);
            AddStep(mainRepeat);
        }

    }

    public class SimpleTableBurnInYAutomation : SimpleTableBurnInAutomation
    {
        public override void Create()
        {
            // Only Y is homed and cycled; the X and Z limits are ignored.
            var homeStep = new HomingStep()
            {
                HomeX = false,
                HomeY = true,
                HomeZ = false
            };

            var mainRepeat = new AutomationRepeatStep();
            // Loop indefinitely
            mainRepeat.Repetitions = 0;
            // No pause between repetitions.
            mainRepeat.RepeatRateSeconds = 0;

            Console.WriteLine("Automation: Starting new lap for the Y-axis\n- - - - - - - - - - - - - -\n");
            // Move max Y
            mainRepeat.Steps.Add(new PositioningStep() { PosY = MaxY, SpeedMin = SpeedMin, SpeedMax = SpeedMax });
            // min Y
            mainRepeat.Steps.Add(new PositioningStep() { PosY = MinY, SpeedMin = SpeedMin, SpeedMax = SpeedMax });

            // Wait
            mainRepeat.Steps.Add(new DelayStep() { DelayMs = DownDelayMs });

            Clear();
            AddStep(homeStep);
            AddStep(mainRepeat);
        }

    }

    public class SimpleTableBurnInZAutomation : SimpleTableBurnInAutomation
    {
        public override void Create()
        {
            // Only Z is homed and cycled; the X and Y limits are ignored.
            var homeStep = new HomingStep()
            {
                HomeX = false,
                HomeY = false,
                HomeZ = true
            };

            var mainRepeat = new AutomationRepeatStep();
            // Loop indefinitely
            mainRepeat.Repetitions = 0;
            // No pause between repetitions.
            mainRepeat.RepeatRateSeconds = 0;

            Console.WriteLine("Automation: Starting new lap for the Z-axis\n- - - - - - - - - - - - - -\n");
            // Move max Z
            mainRepeat.Steps.Add(new PositioningStep() { PosZ = MaxZ, SpeedMin = SpeedMin, SpeedMax = SpeedMax });
            // min Z
            mainRepeat.Steps.Add(new PositioningStep() { PosZ = MinZ, SpeedMin = SpeedMin, SpeedMax = SpeedMax });

            // Wait
            mainRepeat.Steps.Add(new DelayStep() { DelayMs = DownDelayMs });

            Clear();
            AddStep(homeStep);
            AddStep(mainRepeat);
        }

    }

    public class SimpleTableTransportPosition : SimpleTableBurnInAutomation
    {
        public override void Create()
        {
            var homeStep = new HomingStep()
            {
                HomeX = true,
                HomeY = true,
                HomeZ = true
            };

            // One pass only, after which the worker stops all motors and raises Finished; the Min
            // and Max properties and DownDelayMs are not used here.
            var mainRepeat = new AutomationRepeatStep();
            // Loop once.
            mainRepeat.Repetitions = 1;
            // No pause between repetitions.
            mainRepeat.RepeatRateSeconds = 0;

            // The targets below are fixed values, not taken from the Min and Max properties, and X
            // reaches its target before Z starts.
            Console.WriteLine("Automation: Moving to Transport position\n- - - - - - - - - - - - - -\n");
            // Move X to pre-screw position
            mainRepeat.Steps.Add(new PositioningStep() { PosX = 4675000, SpeedMin = SpeedMin, SpeedMax = SpeedMax });
            // Move Z to pre-screw position
            mainRepeat.Steps.Add(new PositioningStep() { PosZ = 900000, SpeedMin = SpeedMin, SpeedMax = SpeedMax });


            Clear();
            AddStep(homeStep);
            AddStep(mainRepeat);
        }

    }

    public class SimpleTableTakeAppartPosition : SimpleTableBurnInAutomation
    {
        public override void Create()
        {
            var homeStep = new HomingStep()
            {
                HomeX = true,
                HomeY = true,
                HomeZ = true
            };

            // Single pass as in the transport plan: X reaches its fixed target before Y starts,
            // and Z is homed but not moved afterward.
            var mainRepeat = new AutomationRepeatStep();
            // Loop once.
            mainRepeat.Repetitions = 1;
            // No pause between repetitions.
            mainRepeat.RepeatRateSeconds = 0;

            Console.WriteLine("Automation: Moving to \"Take Appart\" position\n- - - - - - - - - - - - - -\n");
            // Move X to take appart position
            mainRepeat.Steps.Add(new PositioningStep() { PosX = 4675000, SpeedMin = SpeedMin, SpeedMax = SpeedMax });
            // Move Y to take appart position
            mainRepeat.Steps.Add(new PositioningStep() { PosY = 1410000, SpeedMin = SpeedMin, SpeedMax = SpeedMax });

            Clear();
            AddStep(homeStep);
            AddStep(mainRepeat);
        }

    }

}
