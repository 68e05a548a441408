/*
 * Exposes instruments as a read-only observable collection of IHoloMonitor.
 */
namespace RENRIVAN.Capture.Instrument {
	using System.Collections.ObjectModel;

	using RENRIVAN.Common;

	public interface IInstrumentList {
		ReadOnlyObservableCollection<IHoloMonitor> Instruments { get; }
	}
}
