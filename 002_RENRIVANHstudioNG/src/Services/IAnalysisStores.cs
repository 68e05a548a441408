/*
 * Maps an experiment to the analysis store that holds its analyses.
 */
namespace RENRIVAN.HstudioNG.Services {
	using RENRIVAN.HstudioNG.Models.Analysis;
	using RENRIVAN.HstudioNG.Models.Experiments;

	public interface IAnalysisStores {
		IAnalysisStore StoreForExperiment (Experiment experiment);
	}
}
