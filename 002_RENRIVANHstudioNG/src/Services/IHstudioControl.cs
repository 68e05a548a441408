/*
 * Four licence flags pair with four Show methods for the base, tracking, morphology and
 * wound-healing functions.
 */
namespace RENRIVAN.HstudioNG.Services {
	using System.ComponentModel;
	using System.Threading.Tasks;

	using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
	using RENRIVAN.HstudioNG.Models.Experiments;
	using RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement;
	using RENRIVAN.HstudioNG.UI.Functions.Hstudio;

	//
	// Provides Hstudio/Analysis1 package access to VMMain -- access the analysis stack underneath
	//
	public interface IHstudioControl : INotifyPropertyChanged {
		bool IsLicensed { get; }
		bool IsTrackingLicensed { get; }
		bool IsMorphologyLicensed { get; }
		bool IsWoundHealingLicensed { get; }

		/// <summary>
		/// Each Show method takes an optional experiment that defaults to null and returns a Task,
		/// so callers can await completion.
		/// </summary>
		Task Show (Experiment experiment = null);
		Task ShowTracking (Experiment experiment = null);
		Task ShowMorphology (Experiment experiment = null);
		Task ShowWoundHealing (Experiment experiment = null);

		/// <summary>
		/// OnClose returns a bool to its caller; the meaning of that value is set by the
		/// implementation.
		/// </summary>
		bool OnClose ();
	}
}
