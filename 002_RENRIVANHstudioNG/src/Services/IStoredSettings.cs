/*
 * Returns general settings and the settings for a given monitor; both types are nested in Settings
 * and brought in by the static using.
 */
namespace RENRIVAN.HstudioNG.Services {
	using RENRIVAN.HstudioNG.Models.Instrument;
	using RENRIVAN.Capture.Instrument;
	using static RENRIVAN.HstudioNG.Models.StoredSettings.Settings;

	public interface IStoredSettings {
		General General { get; }

		Instrument PerInstrument (IHoloMonitor monitor);
	}
}
