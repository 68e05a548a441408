/*
 * Instrument states: Offline, Opening, Initializing, Ready or Error; Offline is the default.
 */
namespace RENRIVAN.Capture.Instrument {

	public enum HoloMonitorStatus {
		Offline, Opening, Initializing, Ready, Error
	}
}
