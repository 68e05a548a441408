/*
 * Read-only, change-notifying feature flags for applications, live view, database manager, results
 * list and instrument.
 */
namespace RENRIVAN.HstudioNG.Services {
	using System.ComponentModel;

	public interface IProductConfig : INotifyPropertyChanged {

		bool FeatureApplications { get; }
		bool FeatureLiveView { get; }
		bool FeatureDatabaseManager { get; }
		bool FeatureResultsList { get; }
		bool FeatureInstrument { get; }
	}
}
