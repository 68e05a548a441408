using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// The horizontal scale of a line plot. Each series point of the plot is placed by its
    /// Distance, from the smallest at the left edge to the largest at the right edge, and gets a
    /// tick and its Label below the axis.
    /// </summary>
    public class LinePlotSeriesScale : PlotScale
    {
        /// <summary>
        /// Filled by Calculate, one horizontal position per current series point.
        /// </summary>
        private Dictionary<LinePlotSeriesPoint, double> mPositions = new Dictionary<LinePlotSeriesPoint, double>();

        public LinePlotSeriesScale()
        {
            Placement = PlotScalePlacement.Below;
        }

        /// <summary>
        /// Marks the positions stale after the series points changed. They are worked out again on
        /// the next render or position request, which then raises ScaleChanged.
        /// </summary>
        public void Recalc()
        {
            mShouldRecalculate = true;
            InvalidateVisual();
        }

        /// <summary>
        /// The horizontal position of a series point in the graph area; 0 for a point that is not
        /// in the plot's current series range.
        /// </summary>
        public double GetPosition(LinePlotSeriesPoint point)
        {
            if (mShouldRecalculate)
            {
                Calculate();
            }

            return mPositions.TryGetValue(point, out var position) ? position : 0;
        }

        /// <summary>
        /// The series point placed nearest to the given horizontal position, or null when the plot
        /// has no series points.
        /// </summary>
        public LinePlotSeriesPoint ClosestPoint(double position)
        {
            if (mShouldRecalculate)
            {
                Calculate();
            }

            return mPositions.OrderBy(p => Math.Abs(p.Value - position)).Select(p => p.Key).FirstOrDefault();
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            if (SetDimensions() || mShouldRecalculate)
            {
                Calculate();
            }

            var axisPen = new Pen(AxisStroke, AxisStrokeThickness);
            var gridPen = new Pen(GridStroke, GridStrokeThickness) { DashStyle = GridDashStyle };
            dc.DrawLine(axisPen, mDrawArea.BottomLeft, mDrawArea.BottomRight);

            // A label is left out when it would overlap the one drawn before it.
            var lastLabelRight = double.MinValue;
            foreach (var p in mPositions.OrderBy(p => p.Value))
            {
                if (GridStrokeThickness > 0)
                {
                    dc.DrawLine(gridPen, new Point(p.Value, mDrawArea.Top), new Point(p.Value, mDrawArea.Bottom));
                }
                dc.DrawLine(axisPen, new Point(p.Value, mDrawArea.Bottom), new Point(p.Value, mDrawArea.Bottom + 6));
                if (ShowValues && !string.IsNullOrEmpty(p.Key.Label) && Plot != null)
                {
                    var ftLabel = new FormattedText(p.Key.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), ValuesFontSize, Plot.Foreground);
                    if (p.Value - ftLabel.Width / 2 > lastLabelRight)
                    {
                        dc.DrawText(ftLabel, new Point(p.Value - ftLabel.Width / 2, mDrawArea.Bottom + 8));
                        lastLabelRight = p.Value + ftLabel.Width / 2 + 4;
                    }
                }
            }

            if (!string.IsNullOrEmpty(Title) && Plot != null)
            {
                var ftTitle = new FormattedText(Title, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(TitleFontFamily, TitleFontStyle, TitleFontWeight, FontStretches.Normal), TitleFontSize, Plot.Foreground);
                dc.DrawText(ftTitle, new Point(mDrawArea.Left + (mDrawArea.Width - ftTitle.Width) / 2, mDrawArea.Bottom + 10 + ValuesFontSize * 1.5));
            }
        }

        /// <summary>
        /// Example: distances 0, 2 and 8 on a 400 wide area give 0, 100 and 400. A single point, or
        /// points that all share one distance, sit in the middle.
        /// </summary>
        private void Calculate()
        {
            mPositions.Clear();

            var points = (Plot as LinePlot)?.CurrentSeriesRange;
            if (points != null && points.Count > 0)
            {
                var min = points.Min(p => p.Distance);
                var max = points.Max(p => p.Distance);
                foreach (var p in points)
                {
                    mPositions[p] = (max > min) ? (p.Distance - min) / (max - min) * mDrawArea.Width : mDrawArea.Width / 2;
                }
            }

            mShouldRecalculate = false;
            NotifyScaleChanged();
        }
    }
}
