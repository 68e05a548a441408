namespace RENRIVAN.Capture.UI.ImageViewers {
	using System.Windows.Media.Imaging;

	public interface IPaletteColoring {
		// for grayscale images this defines how to map them with color
		float ColorRangeMax { get; }

		/// <summary>
		/// The lower end of the grayscale range that is mapped onto Palette.
		/// </summary>
		float ColorRangeMin { get; }

		BitmapPalette Palette { get; }
	}
}
