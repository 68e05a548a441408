/*
 * Shape of the active area; round has value 0 and is the default.
 */
namespace RENRIVAN.HstudioNG.Models.Experiments.Sampling {
	public enum ActiveAreaShape {
		ACTIVESHAPE_ROUND = 0,
		ACTIVESHAPE_RECTANGULAR
	}
}
