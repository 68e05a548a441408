namespace RENRIVAN.HstudioNG.Models.Applications {

	using System.Collections.Generic;

	using RENRIVAN.HstudioNG.Models.Analysis;
	using RENRIVAN.HstudioNG.Models.Assay;

	/// <summary>
	/// Collects all applications available and enables access by type (proliferation,
	/// motility, hstudio etc.) or list enumeration
	/// </summary>
	public interface IApplicationRegistry {
		IEnumerable<IApp> Applications { get; }
		/// <summary>
		/// These named members are shortcuts next to the full Applications enumeration.
		/// </summary>
		IApp Proliferation { get; }
		IApp Motility { get; }
		IApp CellQC { get; }
		IApp CellCount { get; }
		IApp DoseResponse { get; }
		IApp FlsCapture { get; }
		IApp ImmuneCellActivation { get; }
		IApp SingleMorphology { get; }
		IApp Hstudio { get; }
		IApp HstudioTracking { get; }
		IApp HstudioMorphology { get; }
		IApp HstudioWoundHealing { get; }

		/// <summary>
		/// Licensing can be checked either by assay type or by analysis type.
		/// </summary>
		bool IsLicensed (AssayType assay);
		bool IsLicensed (AnalysisType analysis);
	}
}
