/*
 * Bundles the app suite's services behind one interface: logging, page hosts, databases,
 * experiment and analysis stores, settings, licensing and reconstruction. Callers read services
 * from its properties and call its methods to start assays, open experiments, delete timepoints or
 * capture positions, and show wizards and dialogs. IsBuiltInM4EmulatorEnabled is the only writable
 * property; every other property is read-only.
 */
namespace RENRIVAN.HstudioNG.Services {
	using System.Collections.Generic;
	using System.Threading.Tasks;

	using RENRIVAN.Common.Log;
	using RENRIVAN.HstudioNG.Models;
	using RENRIVAN.HstudioNG.Models.Analysis;
	using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
	using RENRIVAN.HstudioNG.Models.Applications;
	using RENRIVAN.HstudioNG.Models.Assay;
	using RENRIVAN.HstudioNG.Models.ExperimentRuntime;
	using RENRIVAN.HstudioNG.Models.Experiments;
	using RENRIVAN.HstudioNG.Models.Instrument;
	using RENRIVAN.Capture.Instrument;
	using RENRIVAN.Capture.Reconstruction;
	using RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement;

	/// <summary>
	/// Main dependency injection interface of the back-(under hood)end component of the App Suite.
	/// </summary>
	public interface IApplication {

		ILogWriter Log { get; }

		IAssayPages AssayPages { get; }
		IDatabases Databases { get; }
		IExperimentStore ExperimentStore { get; }
		IAnalysisFactory AnalysisFactory { get; }
		IAnalysisStores AnalysisStores { get; }
		IFrameAnalysisProvider FrameAnalysisProvider { get; }

		string ProgramName { get; }

		string SoftwareInfoString { get; }

		IApplicationRegistry ApplicationRegistry { get; }
		IProductConfig ProductConfig { get; }
		ILicenseService LicenseService { get; }
		IStoredSettings Settings { get; }
		IHstudioControl HstudioControl { get; }
		IStoredColorsets Colorsets { get; }

		IReconstructionFactory ReconstructionFactory { get; }

		bool IsDeveloperMode { get; }
		bool IsBuiltInM4EmulatorEnabled { get; set; }
		
		//
		// action that lets the user start an assay
		//
		Assay BeginAssay (AssayType type, IHoloMonitorM4 instrument, Experiment baseExperiment = null);

		/// <summary>
		/// The result parameter defaults to null, so callers may pass the experiment alone.
		/// </summary>
		void ShowExperiment (Experiment experiment, AnalysisDocument result = null);

		/// <summary>
		/// Both deletions take sequences of integers, so several timepoints or positions can be
		/// removed in one call.
		/// </summary>
		void DeleteExperimentTimepoints (Experiment experiment, IEnumerable<int> timepoints);

		void DeleteExperimentCapturePositions (Experiment experiment, IEnumerable<int> positionIDs);

		Task ShowApplicationLogView ();

		Task ShowDatabaseHandler ();

		/// <summary>
		/// Each instrument wizard takes the M4 instrument it acts on and returns a Task the caller
		/// can await.
		/// </summary>
		Task ShowObjectiveCleaningWizard (IHoloMonitorM4 instrument);

		Task ShowLaserCalibrationWizard (IHoloMonitorM4 instrument);

		Task ShowCalibrationWizardAsync (IHoloMonitorM4 instrument);

		Task ShowSelectHolderRevisionAsync (IHoloMonitorM4 instrument);

		Task ShowLicenseManager ();

		void ExitApplication ();
	}
}
