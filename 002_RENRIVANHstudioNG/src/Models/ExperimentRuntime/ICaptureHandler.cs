/*
 * Runs a capture asynchronously with cancellation and progress, and offers three yes/no queries
 * about how the run ended.
 */
namespace RENRIVAN.HstudioNG.Models.ExperimentRuntime {
	using System.Threading;
	using System.Threading.Tasks;

	public interface ICaptureHandler {
		bool WasCompletedWithForcedEnd ();

		bool WasCompletedWithDelay ();

		bool WasCompletedWithSkippedBatches ();

		Task ExecuteAsync (CancellationToken cancel, System.IProgress<RENRIVAN.Common.ProgressToken> progress);
	}
}
