/*
 * Enumerates the analysis kinds; None is the zero default and Unknown comes last.
 */
namespace RENRIVAN.HstudioNG.Models.Analysis {

	public enum AnalysisType {
		None,
		Proliferation,
		Motility,
		CellQC,
		DoseResponse,
		CellCount,
		SingleMorphology,
		ImmuneCellActivation,
		Unknown
	}
}
