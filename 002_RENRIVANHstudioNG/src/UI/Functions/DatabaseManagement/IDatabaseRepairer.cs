/*
 * Disposable, change-notifying helper that validates or repairs using an experiment file path and
 * a database folder path; each operation is cancellable, reports progress and returns a bool.
 */
namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement {
	using System;
	using System.ComponentModel;
	using System.Threading;
	
	using RENRIVAN.Common;

	public interface IDatabaseRepairer : IDisposable, INotifyPropertyChanged {
		string ExperimentFilePath { get; set; }
		string DatabaseFolderPath { get; set; }

		bool CanValidate { get; }
		bool CanRepair { get; set; }

		bool Validate (CancellationToken cancel, IProgress<ProgressToken> progress);
		bool Repair (CancellationToken cancel, IProgress<ProgressToken> progress);
	}
}
