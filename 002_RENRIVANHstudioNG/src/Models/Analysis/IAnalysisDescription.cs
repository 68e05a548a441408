namespace RENRIVAN.HstudioNG.Models.Analysis {
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// The description of an analysis. This is basically all an analysis is about.
	/// The ID or Storage or a result addresses the storage of the result data, while this
	/// interface describes what this result is about.
	/// </summary>
	public interface IAnalysisDescription {
		/// <summary>
		/// Experiments has no setter, so sources are changed by editing the returned list itself.
		/// Per the note below, a result needs at least one source.
		/// </summary>
		AnalysisType Type { get; set; }
		string Name { get; set; }
		DateTime LastSaveTime { get; set; }
		DateTime CreateTime { get; set; }

		/// <summary>
		/// The id (experiment GUIDs) of the "sources" of this analysis e.g. the source experiments.
		/// A result like a ProlifResult must have at least one source experiment. 
		/// </summary>
		List<Guid> Experiments { get; }
	}
}
