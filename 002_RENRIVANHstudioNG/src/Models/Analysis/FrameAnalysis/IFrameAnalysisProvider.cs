/*
 * Supplies per-frame analysis data for an experiment frame, and default settings built from a
 * legacy model frame.
 */
namespace RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis {

	using RENRIVAN.HstudioNG.Models.Experiments;
	using RENRIVAN.HstudioNG.Models.Legacy;

	public interface IFrameAnalysisProvider {
		FrameAnalysisData ProvideData (ExperimentFrame frame, FrameAnalysisSettings settings, bool useCache = true);
		FrameAnalysisSettings GetDefaultSettings (ModelFrame frame);
	}
}
