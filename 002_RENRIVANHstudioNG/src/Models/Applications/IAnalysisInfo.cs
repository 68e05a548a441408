namespace RENRIVAN.HstudioNG.Models.Applications {

	using System.Collections.Generic;

	using RENRIVAN.HstudioNG.Models.Analysis;

	/// <summary>
	/// Metadata for one AnalysisType, the analysis counterpart of IAssayInfo.
	/// </summary>
	public interface IAnalysisInfo {
		AnalysisType Type { get; }
		string NameShort { get; }
		string NameLong { get; }
		string IconPath { get; }
		string Description { get; }
		IEnumerable<string> OutputList { get; }

		/// <summary>
		/// Designates an imaging application as a time-series assay analysis (like proliferation or
		/// motility analysis). Time-series analyses can be exported as XML and ZIP, and extract the 
		/// Treatment setup data from their assays. Returns false for other analyses like DoseResponse
		/// and ImmuneCellActivation.
		/// </summary>
		bool IsTimeSeriesAnalysis { get; }

		/// <summary>
		/// True if this analysis can skip certain timepoint based on a user-defined interval (for QC, Proliferation, Motility)
		/// </summary>
		bool SupportsAnalyzingEveryXTimepoint {get; }

		/// <summary>
		/// These only declare use. AnalysisAvailablity reports a missing setup through
		/// NeedTreatments and NeedConditions.
		/// </summary>
		bool UsesTreatments { get; }
		bool UsesConditionsAndDoses { get; }
	}
}
