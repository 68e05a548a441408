// Stand-in for a Trinamic TMC5031 dual stepper motor controller on the stage board's SPI: it keeps the
// chip's registers, runs each motor's ramp in real time (positioning toward XTARGET, velocity mode, hold)
// and has a home reference switch on each motor's left (negative) side that can stop the motor and latch
// the position. 40-bit SPI datagrams: address byte (bit 7 set for a write) and 32 data bits, most
// significant first; the answer carries a status byte and the value asked for by the previous datagram.
using System;
using System.Diagnostics;

namespace FTD2XX
{
    public class TMC5031
    {
        const byte REG_GSTAT = 0x01;
        const byte REG_INPUT = 0x04;

        // Offsets from the motor's ramp register block (0x20 for motor 1, 0x40 for motor 2).
        const int RAMPMODE = 0x00, XACTUAL = 0x01, VACTUAL = 0x02, VMAX = 0x07, XTARGET = 0x0D;
        const int SW_MODE = 0x14, RAMP_STAT = 0x15, XLATCH = 0x16;

        /// <summary>
        /// Velocity registers count steps per 2^24 clock cycles of the chip's 16 MHz clock.
        /// </summary>
        const double StepsPerSecondPerUnit = 16000000.0 / 16777216.0;

        /// <summary>
        /// How far a hard stop on the switch runs past the switch point.
        /// </summary>
        const int StopOvershoot = 40;

        private class Motor
        {
            public int Block;
            public double X;
            public double V;
            public double Switch;
            public bool LatchReady;
            public bool StopEvent;
        }

        private readonly uint[] mRegisters = new uint[128];
        private readonly Motor[] mMotors;
        private readonly Stopwatch mClock = Stopwatch.StartNew();
        private double mLastTime;
        private uint mReadValue;

        public TMC5031()
        {
            // The home switches lie some way toward home from where the motors stand at power-up.
            mMotors = new[]
            {
                new Motor { Block = 0x20, Switch = -20000 },
                new Motor { Block = 0x40, Switch = -35000 },
            };
            mRegisters[REG_GSTAT] = 0x01;          // reset since last read
            mRegisters[REG_INPUT] = 0x10000000;    // VERSION 0x10
        }

        internal byte[] Answer()
        {
            Advance();
            byte status = (byte)((mRegisters[REG_GSTAT] & 0x01)
                | (mMotors[0].V == 0 ? 0x20u : 0) | (mMotors[1].V == 0 ? 0x40u : 0));
            return new[] { status, (byte)(mReadValue >> 24), (byte)(mReadValue >> 16), (byte)(mReadValue >> 8), (byte)mReadValue };
        }

        internal void Execute(byte[] datagram)
        {
            if (datagram.Length != 5)
                return;

            Advance();
            int address = datagram[0] & 0x7F;
            uint value = (uint)(datagram[1] << 24 | datagram[2] << 16 | datagram[3] << 8 | datagram[4]);
            if ((datagram[0] & 0x80) != 0)
                Write(address, value);
            else
                mReadValue = Read(address);
        }

        private uint Read(int address)
        {
            foreach (var m in mMotors)
            {
                switch (address - m.Block)
                {
                    case XACTUAL: return unchecked((uint)(int)Math.Round(m.X));
                    case VACTUAL: return unchecked((uint)(int)(m.V / StepsPerSecondPerUnit)) & 0xFFFFFF;
                    case XLATCH: return mRegisters[address];
                    case RAMP_STAT:
                    {
                        uint stat = 0;
                        if (m.X <= m.Switch) stat |= 0x001;
                        if (m.LatchReady) stat |= 0x004;
                        if (m.StopEvent) stat |= 0x010;
                        if (m.V != 0 && Math.Abs(m.V) == VMax(m)) stat |= 0x100;
                        if (mRegisters[m.Block + RAMPMODE] == 0 && Math.Round(m.X) == Target(m)) stat |= 0x200;
                        if (m.V == 0) stat |= 0x400;
                        // The latch and stop flags clear on read.
                        m.LatchReady = false;
                        m.StopEvent = false;
                        return stat;
                    }
                }
            }

            if (address == 0x6F || address == 0x7F)
                return mMotors[address == 0x6F ? 0 : 1].V == 0 ? 0x80000000u : 0;

            uint value = mRegisters[address];
            if (address == REG_GSTAT)
                mRegisters[REG_GSTAT] = 0;
            return value;
        }

        private void Write(int address, uint value)
        {
            foreach (var m in mMotors)
            {
                if (address - m.Block == XACTUAL)
                {
                    // Moving the origin moves where the switch lies in step counts.
                    int x = unchecked((int)value);
                    m.Switch += x - m.X;
                    m.X = x;
                    return;
                }
            }
            mRegisters[address] = value;
        }

        private double VMax(Motor m) => (mRegisters[m.Block + VMAX] & 0x7FFFFF) * StepsPerSecondPerUnit;

        private int Target(Motor m) => unchecked((int)mRegisters[m.Block + XTARGET]);

        private void Advance()
        {
            double now = mClock.Elapsed.TotalSeconds;
            double dt = now - mLastTime;
            mLastTime = now;

            foreach (var m in mMotors)
                Advance(m, dt);
        }

        private void Advance(Motor m, double dt)
        {
            double vmax = VMax(m);
            double x = m.X;
            switch (mRegisters[m.Block + RAMPMODE])
            {
                case 0:
                {
                    double distance = Target(m) - m.X;
                    double step = vmax * dt;
                    if (Math.Abs(distance) <= step)
                    {
                        x = Target(m);
                        m.V = 0;
                    }
                    else
                    {
                        x = m.X + Math.Sign(distance) * step;
                        m.V = Math.Sign(distance) * vmax;
                    }
                    break;
                }
                case 1: m.V = vmax; x = m.X + vmax * dt; break;
                case 2: m.V = -vmax; x = m.X - vmax * dt; break;
                default: m.V = 0; break;
            }

            uint swMode = mRegisters[m.Block + SW_MODE];
            if (x < m.X)
            {
                // Running onto the switch: latch where it closes, and stop there if stopping is on.
                if (m.X > m.Switch && x <= m.Switch && (swMode & 0x20) != 0)
                {
                    mRegisters[m.Block + XLATCH] = unchecked((uint)(int)Math.Round(m.Switch));
                    m.LatchReady = true;
                }
                if ((swMode & 0x01) != 0 && x <= m.Switch)
                {
                    x = Math.Max(x, Math.Min(m.X, m.Switch - StopOvershoot));
                    m.V = 0;
                    m.StopEvent = true;
                }
            }
            m.X = x;
        }
    }
}
