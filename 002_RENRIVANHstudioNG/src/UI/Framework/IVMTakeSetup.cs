/*
 * View model exposing a take setup model plus an instant-capture flag.
 */
namespace RENRIVAN.HstudioNG.UI.Framework {

	using RENRIVAN.HstudioNG.Models.Experiments;

	public interface IVMTakeSetup {
		ITakeSetup Model { get; }
		bool InstantCapture { get; }
	}
}
