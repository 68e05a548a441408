/*
 * Exposes a read-only observable experiment list, a NeedRefresh flag and a cancellable Refresh
 * that returns a list of experiments.
 */
namespace RENRIVAN.HstudioNG.Services {

	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Threading;

	using RENRIVAN.HstudioNG.Models.Experiments;

	public interface IExperimentStore : INotifyPropertyChanged {
		ReadOnlyObservableCollection<Experiment> Experiments { get; }

		bool NeedRefresh { get; }

		List<Experiment> Refresh (CancellationToken cancel);
	}
}
