/*
 * Provides the current palette coloring and an event that carries an IPaletteColoring.
 */
namespace RENRIVAN.Capture.UI.ImageViewers {
	using System;

	public interface IPaletteColoringSource {
		IPaletteColoring PaletteColoring { get; }

		event EventHandler<IPaletteColoring> ColoringChanged;
	}
}
