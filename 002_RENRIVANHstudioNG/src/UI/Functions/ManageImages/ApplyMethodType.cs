namespace RENRIVAN.HstudioNG.UI.Functions.ManageImages {
	using RENRIVAN.HstudioNG.Models.Experiments;

	//
	// State that determines what an action is applied to. Used by ManageImages
	// when invoking picture-based functions.
	//
	public enum ApplyMethodType {
		/// <summary>
		/// APPLY_TO_SELECTION is 0, the default scope.
		/// </summary>
		APPLY_TO_SELECTION, APPLY_TO_POSITION, APPLY_TO_WELL, APPLY_TO_TREATMENT, APPLY_TO_DOSE, APPLY_TO_CONDITION,
		APPLY_TO_EXPERIMENT
	}
}
