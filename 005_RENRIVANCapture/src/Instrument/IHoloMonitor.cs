namespace RENRIVAN.Capture.Instrument {
	using System;
	using System.ComponentModel;
	using System.Threading.Tasks;
	using System.Windows;

	using RENRIVAN.HAL;
	using RENRIVAN.Common.InstanceAccess;
	using RENRIVAN.Common.Log;

	//
	// Interface to wrap the IHoloMonitor for M2 and M3 other instruments
	//
	public interface IHoloMonitor : INotifyPropertyChanged, IDisposable, IInstanceAccessManaged {
		string ProductName { get; }
		string SerialNumber { get; }
		/// <summary>
		/// InstrumentLogs reads Hardware through ?., so callers treat it as possibly null.
		/// </summary>
		IInstrumentHardware Hardware { get; }
		HoloMonitorStatus Status { get; }

		bool HasError { get; }
		string ErrorSummary {get;}

		/// <summary>
		/// Emulated instruments still carry ProductName, SerialNumber and Status like real ones.
		/// </summary>
		bool IsEmulation { get; }

		/// <summary>
		/// Get this instruments diagnostic log.
		/// Might be created when called
		/// </summary>
		ILogWriter GetDiagnosticsLog ();

		Task TakeOfflineAsync ();
	}
}
