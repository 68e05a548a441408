namespace RENRIVAN.HstudioNG.Models.Instrument.Imaging {

	/// <summary>
	/// A is 0, the default. Both selects A and B together.
	/// </summary>
	public enum FluorescenceChannelSelection {
		A,
		B,
		Both
	}
}
