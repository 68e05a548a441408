namespace RENRIVAN.HstudioNG.Models.Assay {

	//
	// every implemented assay must have a type in this enum, to be referenced by other
	// parts of the backend and frontend.
	//
	public enum AssayType {
		/// <summary>
		/// Member order fixes the numeric values of existing assays.
		/// </summary>
		Proliferation,
		Motility,
		CellQC,
		CellCount,
		DoseResponse,
		ImmuneCellActivation,
		GeneralCapture,
		FluorescenceCapture,
		Tracking,
		Morphology,
		WoundHealing,
		Unknown
	}
}
