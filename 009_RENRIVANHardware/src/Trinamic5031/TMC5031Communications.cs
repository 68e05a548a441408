/*
 * Abstract base for a TMC5031 link: subclasses supply register reads and writes, and setting the
 * disconnect flag raises an event.
 */
using System;

namespace RENRIVAN.Hardware.Trinamic5031
{
    public abstract class TMC5031Communications
    {
        public abstract uint ReadRegister(byte address);
        public abstract void WriteRegister(byte address, uint data);

        protected bool mDisconnected = false;
        /// <summary>
        /// The setter raises Disconnected on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsDisconnected { get => mDisconnected; set { mDisconnected = value; Disconnected?.Invoke(value); } }
        public event Action<bool> Disconnected;
        /// <summary>
        /// Does nothing unless a subclass overrides it.
        /// </summary>
        public virtual void PowerEnable(bool enable) { }

        public virtual void DriveEnable(bool enable) { }
    }
}
