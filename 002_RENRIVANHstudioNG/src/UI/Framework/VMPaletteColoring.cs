/*
 * Keeps the current PaletteColoring and replaces it whole when SetColoring gets a new range and
 * item list. The range and item properties read straight through the held instance, and a change
 * raises property notifications followed by ColoringChanged with the new instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.Capture.UI.ImageViewers;
using RENRIVAN.Common;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
	/// <summary>
	/// An editable palette colouring: the colour range and the palette items, as one
	/// PaletteColoring that is replaced on every change.
	/// </summary>
	public class VMPaletteColoring : VMBase, IPaletteColoringSource
	{
		private PaletteColoring mPaletteColoring;

		public event EventHandler<IPaletteColoring> ColoringChanged;

		public IPaletteColoring PaletteColoring => mPaletteColoring;

		public double RangeMin => mPaletteColoring.ColorRangeMin;

		public double RangeMax => mPaletteColoring.ColorRangeMax;

		public IReadOnlyList<PaletteItem> PaletteItems => mPaletteColoring.PaletteItems;

		public VMPaletteColoring(PaletteColoring coloring)
		{
			mPaletteColoring = coloring;
		}

		public void SetColoring(double rangeMin, double rangeMax, IEnumerable<PaletteItem> paletteItems)
		{
			// The range arrives as double but is narrowed to float for PaletteColoring.
			var coloring = new PaletteColoring((float)rangeMin, (float)rangeMax, paletteItems);
			// A coloring that is equal under PaletteColoring's == operator leaves everything
			// unchanged and raises nothing.
			if (coloring == mPaletteColoring)
			{
				return;
			}
			mPaletteColoring = coloring;
			NotifyPropertyChanged(nameof(RangeMin));
			NotifyPropertyChanged(nameof(RangeMax));
			NotifyPropertyChanged(nameof(PaletteItems));
			NotifyPropertyChanged(nameof(PaletteColoring));
			ColoringChanged?.Invoke(this, mPaletteColoring);
		}
	}
}
