/*
 * A take setup only promises a Clone that returns another ITakeSetup.
 */
namespace RENRIVAN.HstudioNG.Models.Experiments {

	public interface ITakeSetup {
		ITakeSetup Clone();
	}
}
