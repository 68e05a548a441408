namespace RENRIVAN.HstudioNG.Services {
	using System.Collections.ObjectModel;
	using System.ComponentModel;

	using RENRIVAN.HstudioNG.Models.Experiments;
	using RENRIVAN.ImageDatabase;

	/// <summary>
	/// Handles the list of app-wide databases. Databases offer experiment and analysis sinks.
	/// </summary>
	public interface IDatabases : INotifyPropertyChanged {
		/// <summary>
		/// Callers can read Databases but cannot change it directly. AddDatabase and RemoveDatabase
		/// are the only way to change it.
		/// </summary>
		ReadOnlyObservableCollection<ImageDB> Databases { get; }
		ImageDB Default { get; }

		void AddDatabase (ImageDB database);
		void RemoveDatabase ( ImageDB database);
		void SetDefaultDatabase (ImageDB database);
	}
}
