/*
 * Time units from seconds up to days; Seconds is the zero default.
 */
namespace RENRIVAN.HstudioNG.UI.Framework {

	public enum TimeUnit {
		Seconds,
		Minutes,
		Hours,
		Days
	}
}
