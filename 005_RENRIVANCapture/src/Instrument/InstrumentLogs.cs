/*
 * Adapts a LogCentral to IInstrumentLogs: a diagnostic log opens only for an instrument whose
 * hardware reports both a model name and a serial number, and closing hands the writer back to
 * LogCentral.
 */
using RENRIVAN.Common;
using RENRIVAN.Common.Log;

namespace RENRIVAN.Capture.Instrument
{
    /// <summary>
    /// Handles RENRIVAN-specific logging
    /// </summary>
    public sealed class InstrumentLogs : IInstrumentLogs
    {
        private LogCentral mLogging;

        public InstrumentLogs(LogCentral logging)
        {
            mLogging = logging;
        }

        public void CloseLog(ILogWriter log)
        {
            // A writer that is not a FileLogWriter is passed on as null.
            mLogging.CloseLog(log as FileLogWriter);
        }

        public ILogWriter OpenDiagnosticLog(IHoloMonitor instrument)
        {
            // The log is named ModelName_SerialNumber, so model X with serial 42 gives X_42. A
            // null Hardware or an empty value returns null.
            if (string.IsNullOrEmpty(instrument.Hardware?.ModelName) == false
                && string.IsNullOrEmpty(instrument.Hardware?.SerialNumber) == false)
                return mLogging.OpenHardwareDiagnosticLog(instrument.Hardware.ModelName + "_" + instrument.Hardware.SerialNumber);

            return null;
        }
    }
}
