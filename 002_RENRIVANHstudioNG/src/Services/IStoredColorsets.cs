namespace RENRIVAN.HstudioNG.Services {

	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	using RENRIVAN.HstudioNG.Models.Coloring;

	/// <summary>
	/// IStoredColorset handles saving and loading of user colorsets that are to be
	/// made available throughout the application.
	/// </summary>
	public interface IStoredColorsets {
		/// <summary>
		/// Only user colorsets are observable and can be saved. DefaultColorsets is a plain
		/// enumeration.
		/// </summary>
		ReadOnlyObservableCollection<StoredColorset> UserColorsets { get; }
		IEnumerable<StoredColorset> DefaultColorsets { get; }

		void SaveColorset (StoredColorset colorset);
		void DeleteColorset (StoredColorset colorset);
	}
}
