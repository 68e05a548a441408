namespace RENRIVAN.Capture.ImageCapture {
	using System.Collections.Generic;

	using RENRIVAN.HAL;

	/// <summary>
	/// An implementation may return any number of waypoints, including none. Each one goes to the
	/// stage in its own Move call.
	/// </summary>
	public interface IStageRoute {
		//
		// A List of stage positions that are inbetween the initial and destination positions
		// so that if used when moving the stage to the destination location, will prevent
		// the objective from colliding with other objects like the holder.
		// It is up to the implementation's discretion how many waypoints there are.
		// The waypoints have to be sent to the stage (using stage.Move()) one by one.
		//
		IEnumerable<StagePosition> PlotRoute (StagePosition initial, StagePosition destination);
	}
}
