/*
 * Enumerates the choice of channel A, channel B, or both.
 */
namespace RENRIVAN.Capture.Feed {

	public enum FluorescenceChannelSelection {
		A,
		B,
		Both
	}
}
