/*
 * Provides helpers for a cell scatter plot and mouse-driven tools that draw a feature region on
 * it. PlotCellFeatures pairs the features shown on the two axes, and PlotOperations formats axis
 * numbers and turns feature ranges into a Rect in real (feature) coordinates. Each region class is
 * a DrawingVisual: the canvas passes it MouseMove and MouseClick events and calls Draw to redraw
 * it. The visualToReal delegate converts mouse points to real coordinates, and realToVisual
 * converts them back. When the shape is complete, the points end up in ConstructRegion and Finish
 * is called, so panel, realArea, both delegates and ConstructRegion must be set before the first
 * Draw or click.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using RENRIVAN.Common;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public struct PlotCellFeatures // unit area on cell scatter graph.
    {
        public CellFeature xUnit;
        public CellFeature yUnit;

        public static bool operator ==(PlotCellFeatures u1, PlotCellFeatures u2)
        {
            return u1.xUnit == u2.xUnit && u1.yUnit == u2.yUnit;
        }

        public static bool operator !=(PlotCellFeatures u1, PlotCellFeatures u2)
        {
            return u1.xUnit != u2.xUnit || u1.yUnit != u2.yUnit;
        }

        /// <summary>
        /// XORs the two enum values, so swapped axes hash alike, e.g. x=1,y=2 and x=2,y=1 both give
        /// 3; equality still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)xUnit ^ (int)yUnit;
        }

        public override bool Equals(object obj)
        {
            // ValueType.Equals compares both fields, matching the == operator.
            return base.Equals(obj);
        }
    }

    public static class PlotOperations
    {
        /// <summary>
        /// Picks a format by magnitude: 0 gives "0.0", 0.0005 gives "5.00E-4", 0.005 gives "0.005",
        /// 3.14159 gives "3.14", 123.456 gives "123.5", 12345 gives "1.23E4"; the current culture
        /// sets the decimal separator.
        /// </summary>
        public static string ConvertToString(double numberToConvert)
        {
            string convertedString;
            if (numberToConvert == 0)
                convertedString = numberToConvert.ToString("0.0");
            else if (numberToConvert > -0.001 && numberToConvert < 0.001)
                convertedString = numberToConvert.ToString("0.00E0");
            else if (numberToConvert > -0.01 && numberToConvert < 0.01)
                convertedString = numberToConvert.ToString("0.000");
            else if (numberToConvert > -10 && numberToConvert < 10)
                convertedString = numberToConvert.ToString("0.00");
            else if (numberToConvert > -1000 && numberToConvert < 1000)
                convertedString = numberToConvert.ToString("0.0");
            else
                convertedString = numberToConvert.ToString("0.00E0");
            return convertedString;
        }

        public static void GetMaxMin(IEnumerable<VMCell> cells, CellFeature feature, out double min, out double max)
        {
            // A null collection yields a 0..0 range.
            max = min = 0;
            if (cells != null)
            {
                // Projects the view-model cells to the model cells that CellFeatures works on.
                IEnumerable<ModelCell> modelCells = cells.Select((c) => { return c.Model; });
                max = CellFeatures.FeatureMax(modelCells, feature);
                min = CellFeatures.FeatureMin(modelCells, feature);
            }
        }

        public static void GetMaxMin(IEnumerable<VMCell> cells, PlotCellFeatures units, out Rect area)
        {
            double xMin, xMax;
            GetMaxMin(cells, units.xUnit, out xMin, out xMax);
            double yMin, yMax;
            GetMaxMin(cells, units.yUnit, out yMin, out yMax);

            // Example: x spanning 2..10 and y spanning 0..5 give Rect(2,0,8,5); a feature with a
            // single value gives zero width or height.
            area = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        public static double GetCellUnitValue(VMCell cell, CellFeature feature)
        {
            return cell.Model.Features[feature];
        }
    }

    /// <summary>
    /// Shared base of the region tools; started turns true on the first click and switches Draw
    /// from a plain cursor dot to a shape preview.
    /// </summary>
    abstract class RegionUnderConstruction : DrawingVisual
    {
        /// <summary>
        /// Static, so every tool shares this outline pen for its marker dots.
        /// </summary>
        protected static Pen blackPen = new Pen(Brushes.Black, 1);

        public VMFeatureRegionUnderConstruction ConstructRegion { get; set; }
        public DrawingCanvas panel;

        public Rect realArea;
        public RealToVisualDelegate realToVisual;
        /// <summary>
        /// Uses the same delegate type as realToVisual but maps visual points to real ones.
        /// </summary>
        public RealToVisualDelegate visualToReal;

        protected Point startPoint;
        protected Pen solidPen, dashPen;
        protected bool started;

        public abstract void Draw();

        public virtual void MouseMove(Point p)
        {
        }

        /// <returns>true if complete the construction</returns>
        public abstract bool MouseClick(Point p);

        public virtual void Cancel()
        {
            ConstructRegion.Cancel();
        }

        /// <summary>
        /// Builds solidPen and dashPen from ConstructRegion.Color on its first call only. Shape
        /// previews use dashPen before calling this, so they depend on an earlier Draw having
        /// created it. The dot is drawn at the live mouse position relative to panel, not at a
        /// passed point.
        /// </summary>
        protected void DrawMousePoint(DrawingContext dc)
        {
            if (solidPen == null)
            {
                Brush b = new SolidColorBrush(ConstructRegion.Color);
                solidPen = new Pen(b, 1);
                dashPen = new Pen(b, 1);
                dashPen.DashStyle = DashStyles.Dash;
            }
            var brush = new SolidColorBrush(ConstructRegion.Color);
            brush.Opacity = 0.50;
            dc.DrawEllipse(brush, blackPen, Mouse.GetPosition(panel), 3, 3);
        }
    }

    class RectangleRegion : RegionUnderConstruction
    {
        /// <summary>
        /// Kept in real coordinates; the axis subclasses fill it in as the mouse moves.
        /// </summary>
        protected Rect mBounds;

        public override void Draw()
        {
            using (DrawingContext dc = RenderOpen())
            {
                if (started)
                {
                    // The Rect(Point, Point) constructor builds the rectangle enclosing both
                    // corners, so an axis flip in realToVisual still gives a valid rectangle.
                    Rect b = new Rect(realToVisual(mBounds.TopLeft),
                        realToVisual(mBounds.BottomRight));
                    var brush = new SolidColorBrush(ConstructRegion.Color);
                    brush.Opacity = 0.30;
                    dc.DrawRectangle(brush, dashPen, b);
                    DrawMousePoint(dc);
                }
                else
                    DrawMousePoint(dc);
            }
        }

        /// <summary>
        /// Returns true on the second click
        /// </summary>
        public override bool MouseClick(Point p)
        {
            // The first click only records a start point. The second click commits mBounds as the
            // subclass last set it, not the clicked point, as four corners in TopLeft, TopRight,
            // BottomRight, BottomLeft order.
            var realPoint = visualToReal(p);
            if (!started)
            {
                startPoint = realPoint;
                started = true;
                return false;
            }
            else
            {
                ConstructRegion.Points.Add(mBounds.TopLeft);
                ConstructRegion.Points.Add(mBounds.TopRight);
                ConstructRegion.Points.Add(mBounds.BottomRight);
                ConstructRegion.Points.Add(mBounds.BottomLeft);

                ConstructRegion.Finish();
                return true;
            }
        }
    }

    /// <summary>
    /// Vertical band: X range chosen by the two clicks, Y always spanning the whole plot area.
    /// </summary>
    class XAxisRegion : RectangleRegion
    {
        public override void Draw()
        {
            // Re-stretched on every Draw, so the band follows realArea if it changes.
            mBounds.Y = realArea.Top;
            mBounds.Height = realArea.Height;
            base.Draw();
        }

        public override bool MouseClick(Point p)
        {
            // Before any move the band starts at the clicked X with zero width.
            if (!started)
                mBounds.X = visualToReal(p).X;
            return base.MouseClick(p);
        }

        public override void MouseMove(Point p)
        {
            if (started)
            {
                var realPoint = visualToReal(p);
                // Keeps the width non-negative, as WPF Rect requires: a start X of 5 with the
                // mouse at 2 gives X=2, width 3; at 8 it gives X=5, width 3.
                if (realPoint.X < startPoint.X)
                {
                    mBounds.Width = startPoint.X - realPoint.X;
                    mBounds.X = realPoint.X;
                }
                else
                {
                    mBounds.Width = realPoint.X - startPoint.X;
                    mBounds.X = startPoint.X;
                }
            }
        }
    }

    /// <summary>
    /// Horizontal band: Y range from the clicks, X always spanning the plot area.
    /// </summary>
    class YAxisRegion : RectangleRegion
    {
        public override void Draw()
        {
            mBounds.X = realArea.Left;
            mBounds.Width = realArea.Width;
            base.Draw();
        }

        public override bool MouseClick(Point p)
        {
            if (!started)
                mBounds.Y = visualToReal(p).Y;
            return base.MouseClick(p);
        }

        public override void MouseMove(Point p)
        {
            if (started)
            {
                var realPoint = visualToReal(p);
                // Same ordering as XAxisRegion, applied to Y and Height.
                if (realPoint.Y < startPoint.Y)
                {
                    mBounds.Height = startPoint.Y - realPoint.Y;
                    mBounds.Y = realPoint.Y;
                }
                else
                {
                    mBounds.Height = realPoint.Y - startPoint.Y;
                    mBounds.Y = startPoint.Y;
                }
            }
        }
    }

    /// <summary>
    /// Polygon bounded by two rays from the plot's TopLeft corner, one through the start point and
    /// one through the mouse, each cut off at the plot edge.
    /// </summary>
    class LinearRegion : RegionUnderConstruction
    {
        private List<Point> mPoints = new List<Point>();

        public override void Draw()
        {
            using (DrawingContext dc = RenderOpen())
            {
                if (started)
                {
                    // The points are rebuilt from the live mouse on each Draw. The completing
                    // click commits what the last Draw built.
                    BuildPoints();

                    StreamGeometry g = new StreamGeometry();
                    var context = g.Open();
                    context.BeginFigure(realToVisual(mPoints[0]), true, true);
                    for (int i = 1; i < mPoints.Count; ++i)
                        context.LineTo(realToVisual(mPoints[i]), true, false);
                    context.Close();
                    
                    Brush b = new SolidColorBrush(ConstructRegion.Color);
                    b.Opacity = 0.3;
                    dc.DrawGeometry(b, dashPen, g);

                    DrawMousePoint(dc);
                }
                else
                    DrawMousePoint(dc);
            }
        }

        public override bool MouseClick(Point p)
        {
            if (!started)
            {
                startPoint = visualToReal(p);
                started = true;
                return false;
            }
            else
            {
                // Commits mPoints from the most recent Draw; the clicked point itself is not used
                // here.
                ConstructRegion.Points.AddRange(mPoints);
                ConstructRegion.Finish();
                return true;
            }
        }

        private void BuildPoints()
        {
            mPoints.Clear();

            // Order is TopLeft, start edge point, optional BottomRight corner, mouse edge point;
            // the closed figure returns to TopLeft.
            mPoints.Add(realArea.TopLeft);

            Point p1 = startPoint;
            bool reverse1 = Infinitize(ref p1);
            mPoints.Add(p1);

            Point p2 = visualToReal(Mouse.GetPosition(panel));
            bool reverse2 = Infinitize(ref p2);

            // One point on the bottom edge and the other on the right edge: BottomRight is
            // inserted so the outline follows the boundary round that corner.
            if (reverse1 != reverse2)
                mPoints.Add(realArea.BottomRight);
            mPoints.Add(p2);
        }

        /// <summary>
        /// Given a point, returns the intersection of the line through it
        /// directed toward right bottom and top boundary line
        /// </summary>
        /// <returns>return true it the result is on right bound, 
        /// else if get top and bottom bounds, return false</returns>
        private bool Infinitize(ref Point p)
        {
            // Points at or left of the Left edge map to BottomLeft; points at or above Top map to
            // TopRight.
            if (p.X <= realArea.Left)
            {
                p.X = realArea.Left;
                p.Y = realArea.Bottom;
                return false;
            }
            else if (p.Y <= realArea.Top)
            {
                p.X = realArea.Right;
                p.Y = realArea.Top;
                return true;
            }
            else
            {
                // Slope from TopLeft compared with the diagonal's slope. In area (0,0,10,5), with
                // boundAngle 0.5: (4,4) has slope 1 and lands at (5,5) on the bottom edge,
                // returning false. (8,2) has slope 0.25 and lands at (10,2.5) on the right edge,
                // returning true.
                double curAngle = (p.Y - realArea.Top) / (p.X - realArea.Left);
                // assume bound height is neither 0 nor infinitive
                double boundAngle = realArea.Height / realArea.Width;

                if (curAngle >= boundAngle)
                {
                    p.X = realArea.Left + realArea.Height / curAngle;
                    p.Y = realArea.Bottom;
                }
                else
                {
                    p.X = realArea.Right;
                    p.Y = realArea.Top + realArea.Width * curAngle;
                }
                return curAngle < boundAngle;
            }
        }
    }

    /// <summary>
    /// Free polygon built click by click; clicking the first point's marker closes it.
    /// </summary>
    class ArbitraryRegion : RegionUnderConstruction
    {
        // for visual of the first point
        private DrawingVisual startPointVisual;
        /// <summary>
        /// Set by MouseMove through a hit test on the start marker; also set by the first click
        /// until the next move.
        /// </summary>
        private bool onStartPoint;

        /// <summary>
        /// The start marker lives in its own visual, added to panel once, so a hit test can single
        /// it out. It doubles to radius 6 while hovered.
        /// </summary>
        private void DrawFirstPoint()
        {
            if (startPointVisual == null)
            {
                startPointVisual = new DrawingVisual();
                panel.AddVisual(startPointVisual);
            }

            using (var dc = startPointVisual.RenderOpen())
            {
                if (started)
                {
                    double r = onStartPoint ? 6 : 3;
                    var p = realToVisual(ConstructRegion.Points[0]);
                    dc.DrawEllipse(new SolidColorBrush(ConstructRegion.Color),
                        blackPen,
                        p, r, r);
                }
                else
                    DrawMousePoint(dc);
            }
        }

        public override void Draw()
        {
            DrawFirstPoint();

            List<Point> points = ConstructRegion.Points;
            // Nothing appears in this visual until the first point exists; before that,
            // DrawFirstPoint shows the cursor dot.
            if (points.Count > 0)
            {
                using (DrawingContext dc = RenderOpen())
                {
                    StreamGeometry g = new StreamGeometry();
                    var context = g.Open();
                    context.BeginFigure(realToVisual(points[0]), true, true);
                    for (int i = 1; i < points.Count; ++i)
                        context.LineTo(realToVisual(points[i]), true, false);

                    // The rubber-band edge to the mouse needs no conversion, because
                    // Mouse.GetPosition already gives visual coordinates.
                    context.LineTo(Mouse.GetPosition(panel), true, false);
                    context.Close();
                    Brush b = new SolidColorBrush(ConstructRegion.Color);
                    b.Opacity = 0.3;
                    dc.DrawGeometry(b, dashPen, g);

                    DrawMousePoint(dc);
                }
            }
        }

        /// <returns>true if complete construction</returns>
        public override bool MouseClick(Point p)
        {
            bool r = false;
            var realPoint = visualToReal(p);
            if (!started)
            {
                ConstructRegion.Points.Add(realPoint);
                started = true;
                onStartPoint = true;
                DrawFirstPoint();
            }
            else
            {
                if (onStartPoint)
                {
                    // The closing click adds no point, so the start point is not repeated. The
                    // marker visual is then removed from panel.
                    ConstructRegion.Finish();
                    r = true;
                    panel.DeleteVisual(startPointVisual);
                }
                else
                    ConstructRegion.Points.Add(realPoint);
            }
            return r;
        }

        public override void MouseMove(Point p)
        {
            // Compares the visual hit at p with the start marker.
            onStartPoint = panel.GetVisual(p) == startPointVisual;
        }

        public override void Cancel()
        {
            base.Cancel();
            // Also removes the start marker, which lives on panel outside this visual.
            panel.DeleteVisual(startPointVisual);
        }
    }
}
