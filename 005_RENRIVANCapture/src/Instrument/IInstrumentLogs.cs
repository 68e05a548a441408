namespace RENRIVAN.Capture.Instrument {
	using RENRIVAN.Common.Log;
	using RENRIVAN.HAL;

	//
	// handles opening and closing instrument log files
	//
	public interface IInstrumentLogs {
		/// <summary>
		/// InstrumentLogs returns null when the model name or serial number is missing.
		/// </summary>
		ILogWriter OpenDiagnosticLog (IHoloMonitor instrument);
		void CloseLog (ILogWriter log);
	}
}
