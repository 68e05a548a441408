/*
 * Drives a two-motor TMC5031 chip through a communications object, which does all register access
 * and the power and drive-enable lines. ConfigureMotor must be called for each motor before Open;
 * it creates the motor drivers and collects shaft-inversion bits in mGCONF. Open power-cycles the
 * chip, checks the status and version, writes mGCONF, opens each configured driver, enables the
 * drive, and starts a background thread. The thread calls each motor's Update and sleeps until the
 * next update is due or a motor signals a request. Close stops that thread, closes the motors, and
 * removes drive and power; mRunning guards both calls.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

namespace RENRIVAN.Hardware.Trinamic5031
{
    public class Trinamic5031Controller : IDisposable
    {
        public enum MotorConnector
        {
            Motor_1 = 0,
            Motor_2 = 1,
        }

        const byte REG_GCONF = 0x00;
        const byte REG_GSTAT = 0x01;
        const byte REG_INPUT = 0x04;

        const uint GCONF_ShaftInverted1 = 0x100;
        const uint GCONF_ShaftInverted2 = 0x200;

        const uint GSTAT_Reset = 0x01;
        const uint GSTAT_DriverError1 = 0x02;
        const uint GSTAT_DriverError2 = 0x04;
        const uint GSTAT_UnderVoltage = 0x08;
        /// <summary>
        /// The reset flag is left out of this mask, so a reset alone still passes CheckStatusOK:
        /// gstat 0x01 passes, while 0x09 fails on the under-voltage bit.
        /// </summary>
        const uint GSTAT_ErrBits = GSTAT_DriverError1 | GSTAT_DriverError2 | GSTAT_UnderVoltage;

        const uint INPUT_DRV_ENN = 0x80;

        string mName;

        TMC5031Communications mComms;
        Trinamic5031MotorDriver mMotor1;
        Trinamic5031MotorDriver mMotor2;
        Thread mThread;
        bool mInitOK;
        bool mRunning;
        bool mShouldExit;

        /// <summary>
        /// Built up by ConfigureMotor and written to REG_GCONF only once, during a successful
        /// status check in Open.
        /// </summary>
        uint mGCONF;

        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        public Trinamic5031Controller(TMC5031Communications comms)
        {
            mComms = comms;
            mMotor1 = null;
            mMotor2 = null;
            mThread = null;
            mInitOK = false;
            mRunning = false;
            mShouldExit = false;
            mGCONF = 0;

            if (mComms == null)
            {
                throw new ArgumentException("TMC5031: No communications object supplied");
            }
        }

        void ReleaseManaged()
        {
        }

        /// <summary>
        /// Allowed only while not running, and each connector only once; a repeat throws. The
        /// method returns null only for a connector value outside the two enum members.
        /// </summary>
        public Trinamic5031MotorDriver ConfigureMotor(MotorConnector motor, string friendlyName,
                                                      [MarshalAs(UnmanagedType.U1)] bool posTurnsMoveAwayFromHome, [MarshalAs(UnmanagedType.U1)] bool switchIsLeft, [MarshalAs(UnmanagedType.U1)] bool switchIsActiveHigh)
        {
            if (mRunning)
            {
                throw new ArgumentException("TMC5031: Configure must be done before start.");
            }

            if (motor == MotorConnector.Motor_1 && mMotor1 == null)
            {
                if (!posTurnsMoveAwayFromHome)
                {
                    // For example, configuring both motors with posTurnsMoveAwayFromHome false
                    // gives mGCONF = 0x100 | 0x200 = 0x300.
                    mGCONF |= GCONF_ShaftInverted1;
                }

                mMotor1 = new Trinamic5031MotorDriver(this, 0, switchIsLeft, switchIsActiveHigh);
                mMotor1.Name = friendlyName;

                return mMotor1;
            }
            else if (motor == MotorConnector.Motor_2 && mMotor2 == null)
            {
                if (!posTurnsMoveAwayFromHome)
                {
                    mGCONF |= GCONF_ShaftInverted2;
                }

                mMotor2 = new Trinamic5031MotorDriver(this, 1, switchIsLeft, switchIsActiveHigh);
                mMotor2.Name = friendlyName;

                return mMotor2;
            }
            else if (motor == MotorConnector.Motor_1 || motor == MotorConnector.Motor_2)
            {
                throw new ArgumentException("TMC5031: Motor already configured.");
            }

            return null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Open()
        {
            if (mRunning)
            {
                throw new InvalidOperationException("TMC5031: Already started.");
            }

            if (mComms.IsDisconnected)
            {
                throw new InvalidOperationException("TMC5031: Comms disconnected at open.");
            }

            // Drive and power are both switched off, then power is switched back on after 50 ms.
            // Another 50 ms passes before any register is read, so the status comes from a freshly
            // powered chip.
            mInitOK = false;
            mComms.DriveEnable(false);
            mComms.PowerEnable(false);
            Thread.Sleep(50);

            mComms.PowerEnable(true);
            Thread.Sleep(50);

            // Because of short-circuit evaluation, the version is read only if the status check
            // passes. A version byte of zero is treated as a failure, just like an error flag.
            if (CheckStatusOK() && ReadICVersion() > 0)
            {
                // Write the global configuration word:
                mComms.WriteRegister(REG_GCONF, mGCONF);

                // Now set-up the motors:
                if ((mMotor1 == null || mMotor1.Open()) && (mMotor2 == null || mMotor2.Open()))
                {
                    mComms.DriveEnable(true);
                    mInitOK = true;

                    // The exit flag is cleared before the thread starts, so a flag left set by an
                    // earlier Close does not end the new thread at once.
                    mShouldExit = false;
                    mThread = new Thread(Trinamic5031ThreadEntry);
                    mThread.Name = "TMC5031 poll-thread";
                    // As a background thread, it does not keep the process alive if Close is never
                    // called.
                    mThread.IsBackground = true;

                    mThread.Start();

                    mRunning = true;
                    return true;
                }
                else
                {
                    if (mMotor1 != null)
                    {
                        mMotor1.Close();
                    }

                    if (mMotor2 != null)
                    {
                        mMotor2.Close();
                    }

                    Console.WriteLine("TMC5031[" + Name + "]: " + "Failed to init motors - driver will not start");
                    mComms.PowerEnable(false);
                    return false;
                }
            }
            else
            {
                // This failure path reads GSTAT and INPUT again only to log their raw hex values,
                // then switches power off.
                uint gstat;
                uint input;

                Console.WriteLine("TMC5031[" + Name + "]: " + "Initial status NOT OK - driver will not start");
                gstat = mComms.ReadRegister(REG_GSTAT);
                Console.WriteLine("TMC5031[" + Name + "]: " + String.Format("  GSTAT = 0x{0:X}", gstat));
                input = mComms.ReadRegister(REG_INPUT);
                Console.WriteLine("TMC5031[" + Name + "]: " + String.Format("  INPUT = 0x{0:X}", input));
                mComms.PowerEnable(false);
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless Open succeeded. It sets the exit flag and gives the thread 2 s to
        /// notice it before calling Abort. Any exception from Join or Abort is swallowed, and
        /// shutdown carries on with the motors, drive and power.
        /// </summary>
        public void Close()
        {
            if (mRunning)
            {
                mShouldExit = true;

                try
                {
                    if (!mThread.Join(2000))
                    {
                        mThread.Abort();
                    }
                }
                catch (Exception)
                {
                }

                mThread = null;

                if (mMotor1 != null)
                {
                    mMotor1.Close();
                }

                if (mMotor2 != null)
                {
                    mMotor2.Close();
                }

                mComms.DriveEnable(false);
                mComms.PowerEnable(false);

                mRunning = false;
            }
        }

        internal TMC5031Communications Comms
        {
            get { return mComms; }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        bool CheckStatusOK()
        {   
            uint gstat = mComms.ReadRegister(REG_GSTAT);
            Console.WriteLine("TMC5031[" + Name + "]: " + "GSTAT: " + DebugGSTAT(gstat));
            // Returns true when none of the two driver-error bits or the under-voltage bit is set.
            return (gstat & GSTAT_ErrBits) == 0;
        }

        Byte ReadICVersion()
        {
            uint input = mComms.ReadRegister(REG_INPUT);
            Console.WriteLine("TMC5031[" + Name + "]: " + "INPUT: " + DebugINPUT(input));
            // The chip version is the top byte of INPUT. For example, input 0x11000080 gives
            // version 0x11.
            return (Byte)(input >> 24);
        }

        String DebugGSTAT(UInt32 gstat)
        {
            String s = "";

            if ((gstat & GSTAT_Reset) != 0)
            {
                s += " RESET";
            }

            if ((gstat & GSTAT_DriverError1) != 0)
            {
                s += " DRV_ERR1";
            }

            if ((gstat & GSTAT_DriverError2) != 0)
            {
                s += " DRV_ERR2";
            }

            if ((gstat & GSTAT_UnderVoltage) != 0)
            {
                s += " UV_CP";
            }

            return s;
        }

        String DebugINPUT(UInt32 input)
        {
            // DRV_ENN is printed as the masked value, not as a single bit, so a set bit shows as
            // "80" and a clear one as "0".
            String s = String.Format("DRV_ENN={0:X1}, VERSION={1:X2}", input & INPUT_DRV_ENN, input >> 24);
            return s;
        }

        UInt32 ReadRegister(Byte address)
        {
            UInt32 value = mComms.ReadRegister(address);
            return value;
        }

        void WriteRegister(Byte address, UInt32 data)
        {
            mComms.WriteRegister(address, data);
        }

        void Trinamic5031ThreadEntry()
        {
            Console.WriteLine("TMC5031[" + Name + "]: " + "Thread started");

            // With both motors, one WaitAny covers both motors' request handles, so a request from
            // either one wakes the loop. Both motors are then updated again.
            if (mMotor1 != null && mMotor2 != null)
            {
                WaitHandle[] updateRequested =
                {
                    mMotor1.UpdateRequested.WaitHandle, mMotor2.UpdateRequested.WaitHandle
                };

                while (!mShouldExit)
                {
                    // Each Update returns the milliseconds until that motor next needs service. If
                    // the two return 20 and 5, the loop waits at most 5 ms.
                    uint nextUpdateMs = Math.Min(mMotor1.Update(), mMotor2.Update());

                    // A result of 0 makes the loop run again straight away, with no wait.
                    if (nextUpdateMs > 0)
                    {
                        WaitHandle.WaitAny(updateRequested, (int)nextUpdateMs);
                    }
                }
            }
            else if (mMotor1 != null || mMotor2 != null)
            {
                Trinamic5031MotorDriver motor;

                if (mMotor1 != null)
                {
                    motor = mMotor1;
                }
                else
                {
                    motor = mMotor2;
                }

                while (!mShouldExit)
                {
                    uint nextUpdateMs = motor.Update();

                    if (nextUpdateMs > 0)
                    {
                        motor.UpdateRequested.Wait((int)nextUpdateMs);
                    }
                }
            }

            Console.WriteLine("TMC5031[" + Name + "]: " + "Thread finished.");
        }

        /// <summary>
        /// ReleaseManaged is empty here, so Dispose does not stop the thread or switch off power;
        /// Close does that.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                ReleaseManaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
