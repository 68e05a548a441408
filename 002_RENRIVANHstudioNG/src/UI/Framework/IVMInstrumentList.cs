/*
 * Exposes a read-only observable list of M4 instrument view models.
 */
namespace RENRIVAN.HstudioNG.UI.Framework {

	using System.Collections.ObjectModel;

	public interface IVMInstrumentList {
		ReadOnlyObservableCollection<VMHoloMonitorM4> Instruments { get; }
	}
}
