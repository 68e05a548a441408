/*
 * Sample vessel kinds: plate, slide or dish, with None as the default.
 */
namespace RENRIVAN.Capture.Vessel {

	public enum VesselType {
		None,
		Plate,
		Slide,
		Dish
	}
}
