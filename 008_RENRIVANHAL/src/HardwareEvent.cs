using RENRIVAN.Common;
using System;
using System.Linq;

namespace RENRIVAN.HAL {
    /// <summary>
    /// A hardware event that includes the source, time, code, and message. Useful for recording GUI-worthy
    /// events, warnings, and errors from the hardware.
    /// </summary>
    public class HardwareEvent : IHardwareEvent {
        /// <summary>
        /// The hardware raising the event, or used interchangeably as a logical name for the event sender.
        /// </summary>
        public IHardwareComponent Hardware { get; protected set; }

        /// <summary>
        /// The time that the event was raised / generated (local time).
        /// </summary>
        public DateTime Time { get; protected set; }

        /// <summary>
        /// A hardware or device specific code that describes the event. This can be used for custom filtering or actions.
        /// </summary>
        public int Code { get; protected set; }

        /// <summary>
        /// The message, in any language, that describes the event in some human readable form.
        /// </summary>
        public string Message { get; protected set; }

        /// <summary>
        /// Construct the event with the current time.
        /// </summary>
        public HardwareEvent(IHardwareComponent hardware, int code, string message = null) : this(hardware, DateTime.Now, code, message) { }
        /// <summary>
        /// The time is stored as given; only the shorter constructor stamps local DateTime.Now.
        /// Message may stay null when nothing readable is available.
        /// </summary>
        public HardwareEvent(IHardwareComponent hardware, DateTime time, int code, string message = null) {
            Hardware = hardware;
            this.Time = time;
            this.Code = code;
            this.Message = message;
        }
    }
}
