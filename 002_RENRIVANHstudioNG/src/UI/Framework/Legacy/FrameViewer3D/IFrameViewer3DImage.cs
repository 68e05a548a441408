namespace RENRIVAN.HstudioNG.UI.Framework.Legacy.FrameViewer3D {

	using System.ComponentModel;

	using RENRIVAN.Common;
	using RENRIVAN.Capture.UI.ImageViewers;

	public interface IFrameViewer3DImage : INotifyPropertyChanged {
		IImageSource ImageSource { get; }

		/// <summary>
		/// XY and Z have separate scales, both in micrometres per pixel.
		/// </summary>
		double XYscaleUmPerPixel { get; }

		bool ShowHeightMap { get; }

		double ZscaleUmPerPixelValue { get; } // SCALING her, will be used to multiply the scale that was used to produce the height image

		IPaletteColoring PaletteColoring { get; }

	}
}
