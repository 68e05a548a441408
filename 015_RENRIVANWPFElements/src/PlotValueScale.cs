/*
 * Maps numeric values onto pixel offsets along one edge of a draw area and draws the matching axis
 * line, evenly spaced ticks, grid lines, value labels and a title. Calculate derives
 * pixels-per-value and the tick spacing from MinValue, MaxValue, TickCount and the draw area's
 * width or height; GetPosition and Render both read those cached results. A range change only sets
 * mShouldRecalculate and invalidates, so the work happens later in OnRender or the next
 * GetPosition call, while TickCount and Placement changes recalculate at once. The orientation
 * flag set from Placement decides which dimension every computation uses.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
	public abstract class PlotValueScale : PlotScale
	{
		/// <summary>
		/// Identifies the MinValue dependency property.
		/// </summary>
		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(PlotValueScale));

		/// <summary>
		/// Gets or sets the minimum value of (a part of) the range that the scale should represent.
		/// </summary>
		public double MinValue
		{
			get => (double)GetValue(MinValueProperty);
			set => SetValue(MinValueProperty, value);
		}

		/// <summary>
		/// Identifies the MaxValue dependency property.
		/// </summary>
		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(PlotValueScale));

		/// <summary>
		/// Gets or sets the maximum value of (a part of) the range that the scale should represent.
		/// </summary>
		public double MaxValue
		{
			get => (double)GetValue(MaxValueProperty);
			set => SetValue(MaxValueProperty, value);
		}

		/// <summary>
		/// Identifies the TickCount dependency property.
		/// </summary>
		public static readonly DependencyProperty TickCountProperty = DependencyProperty.Register(nameof(TickCount), typeof(int), typeof(PlotValueScale), new FrameworkPropertyMetadata(6, FrameworkPropertyMetadataOptions.AffectsRender));

		/// <summary>
		/// Gets or sets the number of ticks to appear along the scale.
		/// </summary>
		public int TickCount
		{
			get => (int)GetValue(TickCountProperty);
			set => SetValue(TickCountProperty, value);
		}

		/// <summary>
		/// Identifies the ValueFormatString dependency property.
		/// </summary>
		public static readonly DependencyProperty ValueFormatStringProperty = DependencyProperty.Register(nameof(ValueFormatString), typeof(string), typeof(PlotValueScale), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

		/// <summary>
		/// Gets or sets the format string used to display the values along the scale.
		/// </summary>
		public string ValueFormatString
		{
			get => (string)GetValue(ValueFormatStringProperty);
			set => SetValue(ValueFormatStringProperty, value);
		}

		/// <summary>
		/// Identifies the Reversed dependency property.
		/// </summary>
		public static readonly DependencyProperty ReversedProperty = DependencyProperty.Register(nameof(Reversed), typeof(bool), typeof(PlotValueScale), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

		/// <summary>
		/// Gets or sets the value that determines whether the direction of the scale is reversed.
		/// </summary>
		public bool Reversed
		{
			get => (bool)GetValue(ReversedProperty);
			set => SetValue(ReversedProperty, value);
		}

		/// <summary>
		/// Cached results of Calculate: pixel gap between ticks, value gap between ticks and pixels
		/// per unit of value; they stay zero until a valid range and a positive draw extent exist.
		/// </summary>
		protected double mTickVisualInterval = 0;
		protected double mTickValueInterval = 0;
		protected double mPixelsPerValue = 0;
		/// <summary>
		/// Set only when Placement changes, so it stays false, meaning vertical, until then.
		/// </summary>
		protected bool mIsHorizontal;

		/// <summary>
		/// Calculates the visual position along this scale for the given value.
		/// </summary>
		public double GetPosition(double value)
		{
			// Recalculating here means a position asked for after a range change never uses stale
			// intervals.
			if (mShouldRecalculate)
			{
				Calculate();
			}

			if (mIsHorizontal)
			{
				// Example: MinValue 0, MaxValue 100, width 200 gives 2 pixels per value, so 25
				// maps to 50, or to 150 when Reversed; offsets start at zero, not at
				// mDrawArea.Left.
				return Reversed ? mDrawArea.Width - (value - MinValue) * mPixelsPerValue : (value - MinValue) * mPixelsPerValue;
			}
			else
			{
				// Screen Y grows downward, so unreversed values are measured up from the bottom of
				// the draw area; Reversed puts MinValue at the top instead.
				return Reversed ? (value - MinValue) * mPixelsPerValue : mDrawArea.Height - (value - MinValue) * mPixelsPerValue;
			}
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			// Range changes only mark the cached intervals stale and request a redraw; Calculate
			// then runs in OnRender.
			if (e.Property.Equals(MinValueProperty) ||
				e.Property.Equals(MaxValueProperty))
			{
				mShouldRecalculate = true;
				InvalidateVisual();
			}

			else if (e.Property.Equals(TickCountProperty))
			{
				// mShouldRecalculate is not set for this property, so without this call the redraw
				// would keep the old tick spacing unless the dimensions also changed.
				Calculate();
			}

			else if (e.Property.Equals(PlacementProperty))
			{
				// Orientation must be updated before Calculate, because it chooses width or height
				// for the ratios.
				mIsHorizontal = Placement == PlotScalePlacement.Above || Placement == PlotScalePlacement.Below;
				Calculate();
			}
		}

		protected override void OnRender(DrawingContext dc)
		{
			base.OnRender(dc);

			// SetDimensions is evaluated first, so it runs on every render; a true result or a
			// pending range change triggers Calculate before drawing.
			if (SetDimensions() || mShouldRecalculate)
			{
				Calculate();
			}

			Render(dc);
		}

		protected string ValueToString(double value)
		{
			// Any non-empty ValueFormatString takes precedence over the automatic formats below.
			if (ValueFormatString != string.Empty)
			{
				return value.ToString(ValueFormatString);
			}
			// Without a custom format, precision follows magnitude in the current culture: 0.0005
			// gives 5.00E-4, 0.005 and 0.5 get three decimals, 5 gives 5.00, 500 gives 500.0 and
			// 5000 gives 5.00E3.
			if (value == 0)
			{
				return "0.0";
			}
			if (value > -0.001 && value < 0.001)
			{
				return value.ToString("0.00E0");
			}
			if (value > -0.01 && value < 0.01)
			{
				return value.ToString("0.000");
			}
			if (value > -1 && value < 1)
			{
				return value.ToString("0.000");
			}
			if (value > -10 && value < 10)
			{
				return value.ToString("0.00");
			}
			if (value > -1000 && value < 1000)
			{
				return value.ToString("0.0");
			}
			else
			{
				return value.ToString("0.00E0");
			}
		}

		private void Calculate()
		{
			// Resetting first means a bad range or a missing draw extent leaves the intervals at
			// zero, which Render treats as no ticks.
			mPixelsPerValue = 0;
			mTickVisualInterval = 0;
			mTickValueInterval = 0;

			// An empty range falls back to 0..100; if a value actually changes, OnPropertyChanged
			// sets the stale flag, which is cleared again at the end of this method.
			if (MaxValue == MinValue)
			{
				MinValue = 0;
				MaxValue = 100;
			}

			// A range with MaxValue below MinValue, or fewer than two ticks, leaves everything
			// zero. Example: width 300, range 0..60, TickCount 6 gives 5 pixels per value, a tick
			// every 60 pixels and a label step of 12.
			if (MaxValue > MinValue && TickCount > 1)
			{
				if (mIsHorizontal && mDrawArea.Width > 0)
				{
					mPixelsPerValue = mDrawArea.Width / (MaxValue - MinValue);
					mTickVisualInterval = mDrawArea.Width / (TickCount - 1);
				}
				else if (!mIsHorizontal && mDrawArea.Height > 0)
				{
					mPixelsPerValue = mDrawArea.Height / (MaxValue - MinValue);
					mTickVisualInterval = mDrawArea.Height / (TickCount - 1);
				}
				// The value interval is set even with a zero draw extent, but Render still skips
				// ticks because mTickVisualInterval stays zero.
				mTickValueInterval = (MaxValue - MinValue) / (TickCount - 1);
			}

			mShouldRecalculate = false;
			// Listeners are notified after every calculation, including ones that end with zero
			// intervals.
			NotifyScaleChanged();
		}

		private void Render(DrawingContext dc)
		{
			// The axis pen draws the axis line and ticks, the grid pen uses GridDashStyle, and the
			// zero pen is always dashed.
			var axisPen = new Pen(AxisStroke, AxisStrokeThickness);
			var gridPen = new Pen(GridStroke, GridStrokeThickness) { DashStyle = GridDashStyle };
			var zeroPen = new Pen(AxisStroke, AxisStrokeThickness) { DashStyle = DashStyles.Dash };
			FormattedText ftTitle = null;
			// The title is only drawn when non-empty and when ticks exist.
			if (Title != null && Title.Length > 0)
			{
				ftTitle = new FormattedText(Title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(TitleFontFamily, TitleFontStyle, TitleFontWeight, FontStretches.Normal), TitleFontSize, Plot.Foreground);
				ftTitle.TextAlignment = TextAlignment.Center;
			}

			if (!mIsHorizontal)
			{
				// Right placement puts the axis on the right edge with ticks and labels outward to
				// the right; any other vertical placement uses the left edge.
				var adjustForRight = Placement == PlotScalePlacement.Right;

				// Guidelines offset by half the stroke thickness snap lines to device pixels so
				// they render crisply.
				var guidelinesY = new GuidelineSet();
				guidelinesY.GuidelinesX.Add(mDrawArea.Left - AxisStrokeThickness / 2);
				guidelinesY.GuidelinesX.Add(mDrawArea.Right - AxisStrokeThickness / 2);
				dc.PushGuidelineSet(guidelinesY);

				// These start at the 6-pixel tick length beyond each edge and widen to the
				// outermost label extent, so the rotated title clears the labels.
				var minX = mDrawArea.Left - 6;
				var maxX = mDrawArea.Right + 6;

				if (adjustForRight)
				{
					dc.DrawLine(axisPen, mDrawArea.TopRight, mDrawArea.BottomRight);
				}
				else
				{
					dc.DrawLine(axisPen, mDrawArea.TopLeft, mDrawArea.BottomLeft);
				}

				if (mTickVisualInterval > 0)
				{
					var ticksOffset = adjustForRight ? mDrawArea.Right : mDrawArea.Left - 6;
					var ticksEnd = ticksOffset + 6;

					// The dashed zero line appears only when the range straddles zero.
					if (MinValue < 0 && MaxValue > 0)
					{
						var zeroLine = GetPosition(0);
						guidelinesY = new GuidelineSet();
						guidelinesY.GuidelinesY.Add(zeroLine - AxisStrokeThickness / 2);
						dc.PushGuidelineSet(guidelinesY);
						dc.DrawLine(zeroPen, new Point(mDrawArea.Left, zeroLine), new Point(mDrawArea.Right, zeroLine));
					}

					for (var i = 0; i < TickCount; i++)
					{
						// Tick i=0 sits at offset 0, the top, so its label is MaxValue unless
						// Reversed, matching GetPosition.
						var tickPos = i * mTickVisualInterval;
						guidelinesY = new GuidelineSet();
						guidelinesY.GuidelinesY.Add(tickPos - AxisStrokeThickness / 2);
						dc.PushGuidelineSet(guidelinesY);
						if (GridStrokeThickness > 0)
						{
							dc.DrawLine(gridPen, new Point(mDrawArea.Left, tickPos), new Point(mDrawArea.Right, tickPos));
						}
						dc.DrawLine(axisPen, new Point(ticksOffset, tickPos), new Point(ticksEnd, tickPos));
						if (ShowValues)
						{
							var value = (Reversed) ? MinValue + i * mTickValueInterval : MaxValue - i * mTickValueInterval;
							var ftLabel = new FormattedText(ValueToString(value), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), ValuesFontSize, Plot.Foreground);
							ftLabel.TextAlignment = (adjustForRight) ? TextAlignment.Left : TextAlignment.Right;
							// Labels sit 2 pixels past the tick end; on the left side right
							// alignment makes the text end at that point, which is why minX
							// subtracts the width.
							var labelOffset = adjustForRight ? ticksEnd + 2 : ticksOffset - 2;
							dc.DrawText(ftLabel, new Point(labelOffset, tickPos - ftLabel.Height / 2));
							var currentX = labelOffset - ftLabel.Width;
							if (currentX < minX)
							{
								minX = currentX;
							}
							currentX = labelOffset + ftLabel.Width;
							if (currentX > maxX)
							{
								maxX = currentX;
							}
						}
					}

					if (ftTitle != null)
					{
						if (adjustForRight)
						{
							// The title rotates about its own drawing point: +90 degrees reads
							// downward on the right, -90 reads upward on the left.
							dc.PushTransform(new RotateTransform(90, maxX + ftTitle.Height + 2, mDrawArea.Top + mDrawArea.Height / 2));
							dc.DrawText(ftTitle, new Point(maxX + ftTitle.Height + 2, mDrawArea.Top + mDrawArea.Height / 2));
						}
						else
						{
							dc.PushTransform(new RotateTransform(-90, minX - ftTitle.Height - 2, mDrawArea.Top + mDrawArea.Height / 2));
							dc.DrawText(ftTitle, new Point(minX - ftTitle.Height - 2, mDrawArea.Top + mDrawArea.Height / 2));
						}
					}
				}
			}
			else
			{
				// Below placement puts the axis on the bottom edge with labels under it; otherwise
				// it sits on the top edge with labels above.
				var adjustForBottom = Placement == PlotScalePlacement.Below;

				var guidelinesX = new GuidelineSet();
				guidelinesX.GuidelinesX.Add(mDrawArea.Left - AxisStrokeThickness / 2);
				guidelinesX.GuidelinesX.Add(mDrawArea.Right - AxisStrokeThickness / 2);
				dc.PushGuidelineSet(guidelinesX);

				var minY = mDrawArea.Top - 6;
				var maxY = mDrawArea.Bottom + 6;

				if (adjustForBottom)
				{
					dc.DrawLine(axisPen, mDrawArea.BottomLeft, mDrawArea.BottomRight);
				}
				else
				{
					dc.DrawLine(axisPen, mDrawArea.TopLeft, mDrawArea.TopRight);
				}

				if (mTickVisualInterval > 0)
				{
					var ticksOffset = adjustForBottom ? mDrawArea.Bottom : mDrawArea.Top - 6;
					var ticksEnd = ticksOffset + 6;

					if (MinValue < 0 && MaxValue > 0)
					{
						var zeroLine = GetPosition(0);
						guidelinesX = new GuidelineSet();
						guidelinesX.GuidelinesX.Add(zeroLine - AxisStrokeThickness / 2);
						dc.PushGuidelineSet(guidelinesX);
						dc.DrawLine(zeroPen, new Point(zeroLine, mDrawArea.Top), new Point(zeroLine, mDrawArea.Bottom));
					}

					for (var i = 0; i < TickCount; i++)
					{
						var tickPos = i * mTickVisualInterval;
						guidelinesX = new GuidelineSet();
						guidelinesX.GuidelinesX.Add(tickPos - AxisStrokeThickness / 2);
						dc.PushGuidelineSet(guidelinesX);
						if (GridStrokeThickness > 0)
						{
							dc.DrawLine(gridPen, new Point(tickPos, mDrawArea.Top), new Point(tickPos, mDrawArea.Bottom));
						}
						dc.DrawLine(axisPen, new Point(tickPos, ticksOffset), new Point(tickPos, ticksEnd));
						if (ShowValues)
						{
							// Horizontal labels increase left to right unless Reversed, mirroring
							// GetPosition.
							var value = (Reversed) ? MaxValue - i * mTickValueInterval : MinValue + i * mTickValueInterval;
							var ftLabel = new FormattedText(ValueToString(value), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), ValuesFontSize, Plot.Foreground);
							ftLabel.TextAlignment = TextAlignment.Center;
							// Above the axis the label's top is raised by its own height, so the
							// text ends 2 pixels above the ticks; centre alignment centres it on
							// tickPos.
							var labelOffset = adjustForBottom ? ticksEnd + 2 : ticksOffset - 2 - ftLabel.Height;
							dc.DrawText(ftLabel, new Point(tickPos, labelOffset));
							var currentY = labelOffset;
							if (currentY < minY)
							{
								minY = currentY;
							}
							currentY = labelOffset + ftLabel.Height;
							if (currentY > maxY)
							{
								maxY = currentY;
							}
						}
					}

					if (ftTitle != null)
					{
						if (adjustForBottom)
						{
							// The centred title goes 2 pixels beyond the furthest label extent,
							// below or above the axis.
							dc.DrawText(ftTitle, new Point(mDrawArea.Left + mDrawArea.Width / 2, maxY + 2));
						}
						else
						{
							dc.DrawText(ftTitle, new Point(mDrawArea.Left + mDrawArea.Width / 2, minY - ftTitle.Height - 2));
						}
					}
				}
			}

			dc.Pop();
		}
	}
}
