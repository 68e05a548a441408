using System;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Hardware.M4;
using RENRIVAN.Hardware.Trinamic5031;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// An object that controls motor operation through an automation procedure.
    /// </summary>
    public class Automation
    {
        /// <summary>
        /// Must be set before Start, which throws ArgumentException otherwise. Axes whose motor is
        /// null are skipped by every step.
        /// </summary>
        public M4MotorizedTable Table { get; set; }
        /// <summary>
        /// A value above zero arms a one-shot timer that stops the run; zero or negative means no
        /// limit. Example: 3600 gives a due time of 3,600,000 ms.
        /// </summary>
        public int MaximumDurationSeconds { get; set; }

        /// <summary>
        /// Base class for automation steps. Do not use.
        /// </summary>
        public class AutomationStep
        {
            public AutomationStep()
            {
                Steps = new System.Collections.Generic.List<AutomationStep>();
            }

            public System.Collections.Generic.List<AutomationStep> Steps { get; private set; }

            /// <summary>
            /// Executes NOP (plus substeps for derived classes) until Automation.IsStopped is true
            /// </summary>
            public virtual void Perform(Automation automation)
            {
                foreach (var step in Steps)
                {
                    step.Perform(automation);
                    if (automation.IsStopped)
                    {
                        break;
                    }
                }
            }

            /// <summary>
            /// Cleanup after stop has been executed (for steps that have not finished
            /// their operation). Called under the exclusive access lock.
            /// </summary>
            public virtual void Abort()
            {
            }
        }

        /// <summary>
        /// AutomationStep that repeats all substeps after all of them have finished.
        /// </summary>
        public class AutomationRepeatStep: AutomationStep {

            /// <summary>
            /// Number of performed repetitions or zero or negative for endless repetition
            /// </summary>
            public int Repetitions { get; set; }
            /// <summary>
            /// Period from the start of one pass to the start of the next, not a gap after it. Zero
            /// or negative means passes run back to back.
            /// </summary>
            public int RepeatRateSeconds { get; set; }

            public override void Perform(Automation automation)
            {
                int i = 0;
                if (Repetitions > 0) {
                    for (int t = 0; t < Repetitions; ++t) {
                        // Only the last pass gets moreToCome false, so no pacing wait follows it.
                        PerformOneRepetition(automation, (t < (Repetitions - 1)));
                        i++;
                        Console.WriteLine($"Performed one more repetition, now at {i}");
                        if (automation.IsStopped)
                            break;
                    }
                } else {
                    // Each pass briefly releases the lock, so Stop and the timer can take it even
                    // when the substeps never sleep.
                    while (!automation.IsStopped) {
                        PerformOneRepetition(automation, true);
                        i++;
                        Console.WriteLine($"Performed one more repetition, now at {i}");
                        automation.SleepMsLocked(1);
                    }
                }
            }

            void PerformOneRepetition(Automation automation, bool moreToCome)
            {
                // Taken before the substeps so their duration counts toward the period. Example:
                // with a rate of 60, a 45 s pass is followed by a 15 s sleep, and a 70 s pass by
                // none.
                DateTime start = DateTime.Now;

                foreach (var step in Steps) {
                    step.Perform(automation);
                    if (automation.IsStopped)
                        break;
                }

                if (moreToCome && RepeatRateSeconds > 0 && !automation.IsStopped) {
                    DateTime when = start + TimeSpan.FromSeconds(RepeatRateSeconds);
                    automation.SleepUntilLocked(when);
                }
            }
        }

        /// <summary>
        /// AutomationStep that performs NOP for a predefined number of milliseconds
        /// </summary>
        public class DelayStep : AutomationStep
        {
            public int DelayMs { get; set; }

            public override void Perform(Automation automation)
            {
                // Zero or negative DelayMs returns at once, because SleepUntilLocked skips times
                // already past.
                automation.SleepUntilLocked(DateTime.Now + TimeSpan.FromMilliseconds(DelayMs));
            }
        }

        /// <summary>
        /// AutomationStep that initiates homing of the table
        /// </summary>
        public class HomingStep : AutomationStep
        {
            public bool HomeX { get; set; }
            public bool HomeY { get; set; }
            public bool HomeZ { get; set; }

            public override void Perform(Automation automation)
            {
                // All requested axes start homing before any wait, so they home at the same time.
                if (HomeX && automation.Table.XMotor != null)
                {
                    automation.Table.XMotor.DoHoming();
                }
                if (HomeY && automation.Table.YMotor != null)
                {
                    automation.Table.YMotor.DoHoming();
                }
                if (HomeZ && automation.Table.ZMotor != null)
                {
                    automation.Table.ZMotor.DoHoming();
                }

                automation.WaitForHomingLocked(HomeX, HomeY, HomeZ);
            }

        }

        /// <summary>
        /// AutomationStep that initiates the table to move to a certain position
        /// </summary>
        public class PositioningStep : AutomationStep
        {
            public int? PosX { get; set; }
            public int? PosY { get; set; }
            public int? PosZ { get; set; }
            public int Speed { get; set; }

            public int SpeedMin { get; set; }
            public int SpeedMax { get; set; }

            public PositioningStep()
            {
                // Used only when SpeedMin and SpeedMax are not a valid range. Both default to
                // zero, which is valid and gives speed 0.
                Speed = Trinamic5031MotorDriver.DefaultSpeed;
            }

            public override void Perform(Automation automation)
            {
                int speed = Speed;

                // Example: 1000 and 2000 give rand.Next(1001), so 1000 to 2000. A new speed is
                // drawn on every Perform, and all axes of one step share it.
                if (SpeedMin >= 0 && SpeedMax >= 0 && SpeedMax >= SpeedMin) {
                    var rand = new Random();
                    speed = SpeedMin + rand.Next(SpeedMax - SpeedMin + 1);
                }

                if (PosX.HasValue && automation.Table.XMotor != null) {
                    automation.Table.XMotor.SetSpeed(speed);
                    automation.Table.XMotor.SetTargetPos(PosX.Value);
                }
                if (PosY.HasValue && automation.Table.YMotor != null) {
                    automation.Table.YMotor.SetSpeed(speed);
                    automation.Table.YMotor.SetTargetPos(PosY.Value);
                }
                if (PosZ.HasValue && automation.Table.ZMotor != null) {
                    automation.Table.ZMotor.SetSpeed(speed);
                    automation.Table.ZMotor.SetTargetPos(PosZ.Value);
                }

                // Ends only when every targeted axis reads exactly its target, or when the run
                // stops. There is no timeout.
                automation.WaitForPositionLocked(PosX, PosY, PosZ);
            }

        }

        /// <summary>
        /// Called on the task thread, not the WPF UI thread. It runs after the lock is released and
        /// IsStarted is false, so a handler may start a new run.
        /// </summary>
        public Action Finished;

        protected volatile AutomationStep mRootStep = new AutomationStep();

        protected volatile Timer mTimer;
        protected volatile Task mTask;
        protected volatile CancellationTokenSource mCTS;
        public volatile bool IsStarted;
        public volatile bool IsStopped;

        public Automation ()
        {
            IsStarted = false;
            IsStopped = true;
        }

        public virtual void AddStep(AutomationStep step)
        {
            mRootStep.Steps.Add(step);
        }

        public virtual void Clear()
        {
            mRootStep.Steps.Clear();
        }

        public virtual void Start()
        {
            // Every path out of this method must release the monitor. The throws do so before
            // leaving.
            Monitor.Enter(this);

            if (Table == null)
            {
                Monitor.Exit(this);
                throw new System.ArgumentException("No table set");
            }
            if (IsStarted)
            {
                Monitor.Exit(this);
                throw new System.ArgumentException("Already started");
            }

            IsStarted = true;
            IsStopped = false;

            mCTS = new CancellationTokenSource();
            // LongRunning because the task blocks for the whole run. It cannot get going until
            // this method exits the lock, since PerformByTask enters the lock first.
            mTask = new Task(PerformByTask, TaskCreationOptions.LongRunning);

            if (MaximumDurationSeconds > 0)
            {
                // The state is this run's token source. Comparing it with mCTS keeps a late timer
                // from an earlier run from stopping a newer one. Period -1 fires once.
                mTimer = new Timer((object cts) =>
                {
                    Monitor.Enter(this);
                    if (IsStarted && mCTS == cts)
                    {
                        // The flag is set before Cancel, because Cancel wakes the sleeping task,
                        // which must already see the stop.
                        IsStopped = true;
                        mCTS.Cancel();
                    }
                    Monitor.Exit(this);
                }, mCTS, MaximumDurationSeconds*1000, (-1));
            }

            mTask.Start();

            Monitor.Exit(this);
        }

        public virtual void Stop()
        {
            Task joinTask = null;

            Monitor.Enter(this);

            // When no run is active, Stop does nothing and returns without waiting.
            if (IsStarted)
            {
                joinTask = mTask;

                IsStopped = true;
                mCTS.Cancel();
            }

            Monitor.Exit(this);

            // Join only after releasing the lock. The task re-enters the lock after each sleep and
            // at the end, so waiting while holding the lock would deadlock.
            if (joinTask != null)
            {
                joinTask.Wait();
            }
        }

        protected virtual void PerformByTask()
        {
            // The run holds the lock throughout and releases it only inside SleepMsLocked. Start,
            // Stop and the timer can act only while the task sleeps.
            Monitor.Enter(this);

            try
            {
                Console.WriteLine("Automation: Start");

                mRootStep.Perform(this);

                // Runs whether the steps finished or were stopped.
                Table.StopAllMotors();

                Console.WriteLine("Automation: Finished");
            }
            finally
            {
                // Once this is null, the timer's identity check fails for this run.
                mTask = null;
                mCTS = null;

                if (mTimer != null)
                {
                    mTimer.Dispose();
                    mTimer = null;
                }

                // Set last, so a new Start cannot begin while this run is still tearing down.
                IsStarted = false;

                Monitor.Exit(this);
            }

            if (Finished != null)
            {
                Finished();
            }
        }

        /// <summary>
        /// Wait until the provided time is reached or the automation is stopped. In the second
        /// case it will wait until this method's lock has been requested. Needs to be called
        /// while holding the lock and will while hold the lock afterwards.
        /// </summary>
        protected virtual void SleepUntilLocked(DateTime when)
        {
            var now = DateTime.Now;
            if (now < when)
            {
                // Example: 1500.7 ms ahead sleeps 1500 ms; the fraction is truncated.
                SleepMsLocked((int)((when - now).TotalMilliseconds));
            }
        }

        /// <summary>
        /// Wait for the supplied number of milliseconds or until the automation is stopped.
        /// In the second case it will wait until this method's lock has been requested. Needs
        /// to be called while holding the lock and will while hold the lock afterwards.
        /// </summary>
        protected virtual void SleepMsLocked(int ms)
        {
            // Releasing here is what lets Stop and the timer callback take the lock. The caller
            // must hold the lock, or Monitor.Exit throws SynchronizationLockException. mCTS is
            // non-null only during a run.
            Monitor.Exit(this);

            // Cancel signals this handle, so a stop ends the wait early.
            mCTS.Token.WaitHandle.WaitOne(ms);

            Monitor.Enter(this);
        }

        protected virtual void WaitForHomingLocked(bool x, bool y, bool z)
        {
            Console.WriteLine("Automation: Wait for homing " + x + "," + y + "," + z);

            // wait ends true only when every requested axis is at Standstill. Null motors and
            // unrequested axes count as done, and the check is repeated every 100 ms.
            bool wait = false;
            while (!IsStopped && !wait)
            {
                // By convention
                wait = true;

                // In real life every test is likely to be false,
                // so compute the conjunction of the tests lazily.
                if (wait && x && Table.XMotor != null
                    && Table.XMotor.State != Trinamic5031MotorDriver.DriverState.Standstill)
                {
                    wait = false;
                }
                else if (wait && y && Table.YMotor != null
                    && Table.YMotor.State != Trinamic5031MotorDriver.DriverState.Standstill)
                {
                    wait = false;
                }
                else if (wait && z && Table.ZMotor != null
                    && Table.ZMotor.State != Trinamic5031MotorDriver.DriverState.Standstill)
                {
                    wait = false;
                }

                if (!IsStopped && !wait)
                {
                    SleepMsLocked(100);
                }
            }

            Console.WriteLine("Automation: Homing wait completed.");
        }

        protected virtual void WaitForPositionLocked(int? x, int? y, int? z)
        {
            Console.WriteLine("Automation: Wait for position " + x + "," + y + "," + z);

            // Axes with no target or no motor count as reached. The others are compared exactly,
            // every 100 ms.
            bool wait = false;
            while (!IsStopped && !wait)
            {
                // By convention
                wait = true;

                // In real life every test is likely to be false,
                // so compute the conjunction of the tests lazily.
                if (wait && x.HasValue && Table.XMotor != null
                    && Table.XMotor.Position != x.Value)
                {
                    wait = false;
                }
                else if (wait && y.HasValue && Table.YMotor != null
                    && Table.YMotor.Position != y.Value)
                {
                    wait = false;
                }
                else if (wait && z.HasValue && Table.ZMotor != null
                    && Table.ZMotor.Position != z.Value)
                {
                    wait = false;
                }

                if (!IsStopped && !wait)
                {
                    SleepMsLocked(100);
                }
            }

            Console.WriteLine("Automation: Position reached.");
        }
    }
}
