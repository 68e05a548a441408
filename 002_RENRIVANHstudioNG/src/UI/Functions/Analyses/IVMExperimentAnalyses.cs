/*
 * For a given experiment, supplies its list of analyses and a new-analysis view model, and also
 * lists the info for every analysis type.
 */
namespace RENRIVAN.HstudioNG.UI.Functions.Analyses {

	using System.Collections.Generic;

	using RENRIVAN.HstudioNG.Models.Applications;
	using RENRIVAN.HstudioNG.Models.Experiments;

	public interface IVMExperimentAnalyses {

		VMAnalysisList AnalysesForExperiment (Experiment experiment);
		VMNewAnalysis NewAnalysis (Experiment experiment);
		IEnumerable<IAnalysisInfo> AllAnalysisTypes ();

	}
}
