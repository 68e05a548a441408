namespace RENRIVAN.HstudioNG.Models.Analysis {
	using RENRIVAN.HstudioNG.Models.Experiments;

	//
	// Returns analysis objects for the requested analysis type.
	//
	public interface IAnalysisFactory {
		/// <summary>
		/// Test CheckAnalysisAvailablity against Available (0) rather than against single flags,
		/// because several reasons can be set at once.
		/// </summary>
		AnalysisBase CreateAnalysis (AnalysisType type);
		AnalysisType GetDefaultAnalysisType (Experiment experiment);

		/// <summary>
		/// Checks if the specified analysis can be performed for the specified experiment
		/// </summary>
		/// <returns>0 if available - otherwise flag enum AnalysisAvailablity</returns>
		AnalysisAvailablity CheckAnalysisAvailablity (Experiment experiment, AnalysisType requestedAnalysisType);
	}
}
