/*
 * Builds WPF geometries and visuals of a vessel configuration from vessel outlines, well outlines,
 * well active areas, decorations and the holder frame. Shapes are stored relative to their parent,
 * so a well is placed by adding the vessel center and the well center, while vessel outlines and
 * decorations use the vessel center alone. Most builders draw into a StreamGeometry and then apply
 * a matrix that can move a top-left corner to the origin and scales by the given factor.
 * CreateSquaredWellGeometry instead merges the bounds of selected wells into rectangles that avoid
 * the unselected wells.
 */
using RENRIVAN.Common;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.Models.Vessel
{
    public class VesselDrawing
    {
        /// <summary>
        /// Combining the drawn shapes with the holder in Xor mode leaves areas covered by both out
        /// of the result, so vessels, wells and decorations appear as cut-outs of the frame.
        /// </summary>
        public static Geometry GetFullGeometry(VesselConfiguration config, double scale, bool showWells = true, bool showActiveArea = false, bool origoInCenter = false, bool showHolder = true)
        {
            var streamGeometry = new StreamGeometry();
            using (var context = streamGeometry.Open())
            {
                foreach (var vessel in config.Vessels)
                {
                    var outline = vessel.Description.Outline;
                    // Combining with Geometry.Empty in Union mode bakes the translation into a new
                    // geometry, so the outline enters the stream in holder coordinates.
                    context.DrawGeometry(
                        Geometry.Combine(
                            outline,
                            Geometry.Empty,
                            GeometryCombineMode.Union,
                            new TranslateTransform(vessel.Center.X, vessel.Center.Y)
                        )
                    );


                    if (showWells)
                    {
                        foreach (var well in vessel.Wells)
                        {
                            context.DrawGeometry(
                                Geometry.Combine(
                                    well.Description.Outline,
                                    Geometry.Empty,
                                    GeometryCombineMode.Union,
                                    new TranslateTransform(vessel.Center.X + well.Center.X, vessel.Center.Y + well.Center.Y)
                                )
                            );

                            // Active areas are drawn only for wells that are drawn, so
                            // showActiveArea has no effect when showWells is false.
                            if (showActiveArea)
                            {
                                context.DrawGeometry(
                                    Geometry.Combine(
                                        well.ActiveArea,
                                        Geometry.Empty,
                                        GeometryCombineMode.Union,
                                        new TranslateTransform(vessel.Center.X + well.Center.X, vessel.Center.Y + well.Center.Y)
                                    )
                                );
                            }
                        }
                    }


                    foreach (var decoration in vessel.Description.Decorations)
                    {
                        Geometry geo = decoration.Geometry;
                        // A decoration's own geometry takes precedence; text is turned into
                        // geometry only when no geometry is given.
                        if (geo == null && decoration.Text != null)
                        {
                            // The decoration's X and Y become the text's center, relative to the
                            // vessel center because the vessel translation is applied afterwards.
                            geo = BuildTextGeo(decoration.Text, decoration.Width, decoration.Height, decoration.X, decoration.Y, decoration.Angle);
                        }

                        context.DrawGeometry(
                            Geometry.Combine(
                                geo,
                                Geometry.Empty,
                                GeometryCombineMode.Union,
                                new TranslateTransform(vessel.Center.X, vessel.Center.Y)
                            )
                        );
                    }
                }
            }

            Geometry holderGeo;
            if (showHolder)
            {
                holderGeo = config.HolderDescription.Frame;
            }
            else
            {
                // Without a holder, a rectangle 3 units larger on every side, with corner radius
                // 2, serves as the frame: bounds at (10,20) sized 100x50 give a rectangle at
                // (7,17) sized 106x56.
                var p = 6.0;
                holderGeo = new RectangleGeometry(new Rect(streamGeometry.Bounds.Left - p / 2, streamGeometry.Bounds.Top - p / 2, streamGeometry.Bounds.Width + p, streamGeometry.Bounds.Height + p), 2, 2);
            }
            var unionGeometry = Geometry.Combine(streamGeometry, holderGeo, GeometryCombineMode.Xor, null);

            var transMatrix = System.Windows.Media.Matrix.Identity;
            if (!origoInCenter)
            {
                // Translate and then Scale append in that order, so the shift is applied in
                // unscaled units and the top-left of the combined bounds lands at (0,0) after
                // scaling.
                transMatrix.Translate(-unionGeometry.Bounds.Left, -unionGeometry.Bounds.Top);
            }
            transMatrix.Scale(scale, scale);
            unionGeometry.Transform = new MatrixTransform(transMatrix);

            return unionGeometry;
        }

        public static Geometry GetActiveAreaGeometry(VesselConfiguration config, double scale, bool origoInCenter = false)
        {
            var streamGeometry = new StreamGeometry();
            using (var context = streamGeometry.Open())
            {
                foreach (var vessel in config.Vessels)
                {
                    foreach (var well in vessel.Wells)
                    {
                        context.DrawGeometry(
                            Geometry.Combine(
                                well.ActiveArea,
                                Geometry.Empty,
                                GeometryCombineMode.Union,
                                new TranslateTransform(vessel.Center.X + well.Center.X, vessel.Center.Y + well.Center.Y)
                            )
                        );
                    }
                }
            }

            var transMatrix = Matrix.Identity;
            if (!origoInCenter)
            {
                // Shifts by the holder frame's top-left rather than by the active areas' own
                // bounds, so wells keep their position relative to the holder.
                transMatrix.Translate(-config.HolderDescription.Frame.Bounds.Left, -config.HolderDescription.Frame.Bounds.Top);
            }
            transMatrix.Scale(scale, scale);
            streamGeometry.Transform = new MatrixTransform(transMatrix);

            return streamGeometry;
        }

        /// <summary>
        /// Each well gets its own child visual, translated to its holder position, with the active
        /// area outlined by a 1-unit black pen and filled with the given brush or with transparent.
        /// </summary>
        public static DrawingVisual GetActiveAreaVesselDrawing(VesselConfiguration config, double scale, bool origoInCenter = false, SolidColorBrush brush = null)
        {
            var pen = new Pen(new SolidColorBrush(Colors.Black), 1.0);
            var drawingBrush = brush == null ? new SolidColorBrush(Colors.Transparent) : brush;

            var visual = new DrawingVisual();

            foreach (var vessel in config.Vessels)
            {
                foreach (var well in vessel.Wells)
                {
                    var wellVisual = new DrawingVisual();
                    var dc = wellVisual.RenderOpen();

                    dc.PushTransform(new TranslateTransform(vessel.Center.X + well.Center.X, vessel.Center.Y + well.Center.Y));

                    dc.DrawGeometry(drawingBrush, pen, well.ActiveArea);

                    // The drawing content is committed only when the context is closed, before the
                    // child is added.
                    dc.Close();

                    visual.Children.Add(wellVisual);
                }
            }

            return visual;
        }

        /// <summary>
        /// Draws only the given wells found in some vessel's well list, and always offsets by the
        /// holder frame's top-left before scaling.
        /// </summary>
        public static Geometry GetMarkedWellsGeometry(VesselConfiguration config, double scale, IEnumerable<VesselConfiguration.Well> wells)
        {
            var streamGeometry = new StreamGeometry();
            using (var context = streamGeometry.Open())
            {
                foreach (var vessel in config.Vessels)
                {
                    foreach (var well in wells)
                    {
                        if (vessel.Wells.Contains(well))
                        {
                            context.DrawGeometry(
                                Geometry.Combine(
                                    well.Description.Outline,
                                    Geometry.Empty,
                                    GeometryCombineMode.Union,
                                    new TranslateTransform(vessel.Center.X + well.Center.X, vessel.Center.Y + well.Center.Y)
                                )
                            );
                        }
                    }
                }
            }

            var transMatrix = Matrix.Identity;
            transMatrix.Translate(-config.HolderDescription.Frame.Bounds.Left, -config.HolderDescription.Frame.Bounds.Top);
            transMatrix.Scale(scale, scale);
            streamGeometry.Transform = new MatrixTransform(transMatrix);

            return streamGeometry;
        }

        public static Geometry GetMarkedWellsInFrameGeometry(VesselConfiguration config, double scale, IEnumerable<VesselConfiguration.Well> wells)
        {
            var streamGeometry = new StreamGeometry();
            using (var context = streamGeometry.Open())
            {
                foreach (var vessel in config.Vessels)
                {
                    foreach (var well in wells)
                    {
                        if (vessel.Wells.Contains(well))
                        {
                            context.DrawGeometry(
                                Geometry.Combine(
                                    well.Description.Outline,
                                    Geometry.Empty,
                                    GeometryCombineMode.Union,
                                    new TranslateTransform(vessel.Center.X + well.Center.X, vessel.Center.Y + well.Center.Y)
                                )
                            );
                        }
                    }
                }
                // The holder frame is added untranslated to the same stream, so marked wells
                // appear inside the frame outline.
                context.DrawGeometry(config.HolderDescription.Frame);
            }

            var transMatrix = Matrix.Identity;
            transMatrix.Translate(-config.HolderDescription.Frame.Bounds.Left, -config.HolderDescription.Frame.Bounds.Top);
            transMatrix.Scale(scale, scale);
            streamGeometry.Transform = new MatrixTransform(transMatrix);

            return streamGeometry;
        }

        /// <summary>
        /// Applies no scale or offset; the result stays in holder coordinates.
        /// </summary>
        public static Geometry GetWellActiveGeometry(VesselConfiguration.Well well)
        {
            var streamGeometry = new StreamGeometry();
            using (var context = streamGeometry.Open())
            {
                context.DrawGeometry(
                    Geometry.Combine(
                        well.ActiveArea,
                        Geometry.Empty,
                        GeometryCombineMode.Union,
                        new TranslateTransform(well.ParentVessel.Center.X + well.Center.X, well.ParentVessel.Center.Y + well.Center.Y)
                    )
                );
            }

            return streamGeometry;
        }

        /// <summary>
        /// Text is laid out at size 20 and then fitted to the target box; a zero or negative
        /// dimension is derived from the text's aspect ratio.
        /// </summary>
        private static Geometry BuildTextGeo(string text, double targetWidth, double targetHeight, double centerX, double centerY, double rotate = 0)
        {
            var formattedText = new FormattedText(text,
                System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI, Lucida Sans Unicode, Verdana"),  //Left in case the standard font is not avail.
                20,
                Brushes.Gray,
                null,
                TextFormattingMode.Ideal);

            var geo = formattedText.BuildGeometry(new Point(0, 0));
            double aspectRatio = geo.Bounds.Width / geo.Bounds.Height;
            // For example, text bounds of 40x10 give aspect 4; with targetWidth 0 and targetHeight
            // 5, width becomes 20 and both scale factors become 0.5.
            if (targetWidth <= 0 && targetHeight > 0)
            {
                targetWidth = targetHeight * aspectRatio;
            }
            else if (targetWidth > 0 && targetHeight <= 0)
            {
                targetHeight = targetWidth / aspectRatio;
            }
            else if (targetWidth <= 0 && targetHeight <= 0)
            {
                targetWidth = geo.Bounds.Width;
                targetHeight = geo.Bounds.Height;
            }
            double scaleFactorX = targetWidth / geo.Bounds.Width;
            double scaleFactorY = targetHeight / geo.Bounds.Height;

            var transMatrix = new System.Windows.Media.Matrix();
            // The order centers the text on the origin, scales it, rotates it about its center and
            // then moves it to (centerX, centerY).
            transMatrix.Translate(-geo.Bounds.Left - geo.Bounds.Width / 2, -geo.Bounds.Top - geo.Bounds.Height / 2);
            transMatrix.Scale(scaleFactorX, scaleFactorY);
            transMatrix.Rotate(rotate);
            transMatrix.Translate(centerX, centerY);
            geo.Transform = new MatrixTransform(transMatrix);
            return geo;
        }

        internal static Rect GetWellBounds(VesselConfiguration.Well well)
        {
            // Returns the well outline's bounds in holder coordinates by adding the vessel and
            // well centers.
            return new TranslateTransform(well.Center.X + well.ParentVessel.Center.X, well.Center.Y + well.ParentVessel.Center.Y).TransformBounds(well.Description.Outline.Bounds);
        }

        /// <summary>
        /// For each marked well, each pairing with another marked well adds their joint bounds,
        /// grown by 1, unless that rectangle touches an unmarked well; a well with no such pairing
        /// gets its own bounds grown by 1. For example, adjacent marked A1 and A2 merge into one
        /// rectangle, while A1 and A3 with unmarked A2 between them each keep a separate box.
        /// </summary>
        public static Geometry CreateSquaredWellGeometry(IEnumerable<VesselConfiguration.Well> wells)
        {
            Rect UnionBounds(Rect r1, Rect r2)
            {
                r1.Union(r2);
                return r1;
            }

            Geometry geo = Geometry.Empty;
            if (!wells.Any())
            {
                return geo;
            }
            // Unmarked wells are taken only from the first marked well's parent vessel.
            IEnumerable<VesselConfiguration.Well> allWells = wells.First().ParentVessel.Wells;

            var wellBoundsLookup = wells.ToDictionary(w => w, w => GetWellBounds(w));

            // Marked wells are recognized by ID, so an unmarked well sharing an ID with a marked
            // one is not treated as an obstacle.
            var otherWellRects = allWells.Where(v => !wells.Any(w => w.ID == v.ID)).Select(w => GetWellBounds(w)).ToList();

            foreach (VesselConfiguration.Well well in wells)
            {
                bool isAnyUnion = false;

                //combine bounds with other marked wells
                foreach (VesselConfiguration.Well otherWell in wells.Except(well))
                {
                    Rect r = UnionBounds(wellBoundsLookup[well], wellBoundsLookup[otherWell]);
                    r.Inflate(1, 1);

                    if (!otherWellRects.Any(w => w.IntersectsWith(r)))
                    {
                        geo = new CombinedGeometry(GeometryCombineMode.Union, geo, new RectangleGeometry(r));
                        isAnyUnion = true;
                    }
                }
                if (!isAnyUnion)
                {
                    Rect r = wellBoundsLookup[well];
                    r.Inflate(1, 1);
                    geo = new CombinedGeometry(GeometryCombineMode.Union, geo, new RectangleGeometry(r));
                }
            }

            // Flattening turns the nested CombinedGeometry tree into a single path of line
            // segments.
            return geo.GetFlattenedPathGeometry();
        }
    }
}
