namespace RENRIVAN.HstudioNG.Models.Experiments.Sampling {

	using System.Collections.Generic;
	using System.Windows;

	/// <summary>
	/// Random is the only method, and it is 0, the default value. In GetSamplePositions an int
	/// selects the count overload and a double selects the fraction overload, so 1 and 1.0 differ.
	/// </summary>
	public enum SamplingMethod {
		SAMPLINGMETHOD_RANDOM = 0
	}

	/// <summary>
	/// Interface for usage of sampling with several methods.
	/// </summary>
	public interface ISampling {
		/// <summary>
		/// Get list of points for capturing positions by fraction of the active area.
		/// </summary>
		List<Point> GetSamplePositions(CaptureRegionProperties captionRegionProperties, double samplingFraction, SamplingMethod method);

		/// <summary>
		/// Get list of points for capturing positions by number of sampling points.
		/// </summary>
		List<Point> GetSamplePositions(CaptureRegionProperties captionRegionProperties, int numSamples, SamplingMethod method);

		/// <summary>
		/// Move a sampling position if it intersects another position.
		/// </summary>
		Point MoveSamplePosition(Point movePoint, List<Point> otherPoints, CaptureRegionProperties captionRegionProperties);

		/// <summary>
		/// Initiate display of sampling graphic.
		/// </summary>
		void DisplaySampling(List<List<Point>> positionsLists);
    }
}
