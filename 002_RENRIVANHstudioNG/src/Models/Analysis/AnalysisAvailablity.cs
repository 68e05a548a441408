namespace RENRIVAN.HstudioNG.Models.Analysis {
	using System;

	//
	// Flags describing why an analysis can not be performed for an experiment
	//
	[Flags]
	public enum AnalysisAvailablity {
		/// <summary>
		/// Zero means no flag is set. Reasons combine, e.g. TooFewTimepoints|NeedTreatments = 6.
		/// </summary>
		Available = 0,
		NotSupported = 1,
		TooFewTimepoints = 2,
		NeedTreatments = 4,
		NeedConditions = 8
	}
}
