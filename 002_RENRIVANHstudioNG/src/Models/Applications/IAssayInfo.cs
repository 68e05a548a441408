namespace RENRIVAN.HstudioNG.Models.Applications {

	using RENRIVAN.HstudioNG.Models.Analysis;
	using RENRIVAN.HstudioNG.Models.Assay;

	/// <summary>
	/// Meta-data on an assay to enable generic UI
	/// </summary>
	public interface IAssayInfo {
		/// <summary>
		/// DefaultAnalysis is not nullable, so assays without a default analysis must still return
		/// some AnalysisType value.
		/// </summary>
		AssayType Type { get; }
		string NameShort { get; }
		string NameLong { get; }
		string IconPath { get; }
		string IconPathSmall { get; }
		string Description { get; }

		/// <summary>
		/// For those assays that have a 'default' analysis - for example proliferation/motility/cellQC - or are
		/// only used in a single way, such as cell count - provide information here.
		/// </summary>
		AnalysisType DefaultAnalysis { get; }
	}
}
