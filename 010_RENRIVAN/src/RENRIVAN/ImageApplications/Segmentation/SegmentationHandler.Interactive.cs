using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.ImageApplications.Segmentation
{
    // The interactive edits: each shows its effect on the handler's current result while it runs,
    // and gives the manual step that repeats it.
    public partial class SegmentationHandler
    {
        /// <summary>
        /// Draws an outline point by point; a closed outline becomes one object
        /// (ManualDefineBoundary). With snapping, a point moves to the nearest object boundary
        /// within SnapRadius pixels.
        /// </summary>
        public partial class ManualDefineOperation
        {
            public const int SnapRadius = 5;
            /// <summary>A draw point this close to the home point closes the outline.</summary>
            public const int HomeRadius = 3;

            internal unsafe ManualDefineOperation(SegmentationHandler handler)
            {
                this.mHandler = handler;
                this.mPoints = PointVector.New();
                this.Outline = new List<IntPoint>();
                this.mLastMousePoint = new IntPoint(-1, -1);
                int w = handler.mWidth, h = handler.mHeight;
                this.mLabelsMask = Cv.cvNewMat8U(h, w);
                if (handler.mLabeledImage == null || (handler.mRequiredSteps & StepPrepareWS) != 0)
                    return;
                // Boundary pixels: object pixels with a 4-neighbour of another label.
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        ushort l = *Px16(handler.mLabeledImage, x, y);
                        if (l == 0)
                            continue;
                        bool boundary = x == 0 || y == 0 || x == w - 1 || y == h - 1
                            || *Px16(handler.mLabeledImage, x - 1, y) != l || *Px16(handler.mLabeledImage, x + 1, y) != l
                            || *Px16(handler.mLabeledImage, x, y - 1) != l || *Px16(handler.mLabeledImage, x, y + 1) != l;
                        this.mLabelsMask->data[y * w + x] = (byte)(boundary ? 255 : 0);
                    }
            }

            /// <summary>
            /// Takes the point into the outline: the first is the home point, each next one is
            /// joined to the one before by a straight line.
            /// </summary>
            public unsafe void Accept(int x, int y, [MarshalAs(UnmanagedType.U1)] bool snapToBoundary)
            {
                if (!this.mHandler.IsInsideImage(x, y))
                    return;
                IntPoint p = this.Snap(x, y, snapToBoundary);
                if (!this.HasHomePoint)
                {
                    this.HomePoint = p;
                    this.HasHomePoint = true;
                    PointVector.Add(this.mPoints, p);
                }
                else
                {
                    IntPoint last = this.mPoints->data[this.mPoints->count - 1];
                    foreach (IntPoint q in Line(last, p))
                        PointVector.Add(this.mPoints, q);
                }
                this.DrawAt(x, y, snapToBoundary);
            }

            private unsafe void DrawAt(int x, int y, bool snapToBoundary)
            {
                this.DrawPoint = this.Snap(x, y, snapToBoundary);
                this.HasDrawPoint = true;
                this.DrawPointAtHome = this.HasHomePoint
                    && Math.Abs(this.DrawPoint.x - this.HomePoint.x) <= HomeRadius && Math.Abs(this.DrawPoint.y - this.HomePoint.y) <= HomeRadius;

                var outline = new List<IntPoint>();
                for (long i = 0; i < this.mPoints->count; i++)
                    outline.Add(this.mPoints->data[i]);
                if (this.HasHomePoint)
                    outline.AddRange(Line(outline[outline.Count - 1], this.DrawPoint));
                this.Outline = outline;

                // The accepted points enclose an area when their polygon has one.
                double area = 0;
                for (long i = 0; i < this.mPoints->count; i++)
                {
                    IntPoint a = this.mPoints->data[i], b = this.mPoints->data[(i + 1) % this.mPoints->count];
                    area += (double)a.x * b.y - (double)b.x * a.y;
                }
                this.EnclosesArea = this.HasHomePoint && Math.Abs(area) > 0;
            }

            /// <summary>
            /// The step (ManualDefineBoundary) with the accepted outline points x0, y0, x1, y1, ...
            /// </summary>
            public unsafe SegmentationManualStep GetStep()
            {
                var step = new SegmentationManualStep();
                step.type = SegmentationManualStepType.ManualDefineBoundary;
                for (long i = 0; i < this.mPoints->count; i++)
                {
                    step.pars.Add((ushort)this.mPoints->data[i].x);
                    step.pars.Add((ushort)this.mPoints->data[i].y);
                }
                GC.KeepAlive(this);
                return step;
            }

            internal override void Finish()
            {
                this.Dispose();
            }

            private unsafe IntPoint Snap(int x, int y, bool snap)
            {
                var p = new IntPoint(x, y);
                if (!snap)
                    return p;
                double best = double.MaxValue;
                IntPoint found = p;
                for (int sy = y - SnapRadius; sy <= y + SnapRadius; sy++)
                    for (int sx = x - SnapRadius; sx <= x + SnapRadius; sx++)
                    {
                        if (!this.mHandler.IsInsideImage(sx, sy) || this.mLabelsMask->data[sy * this.mLabelsMask->cols + sx] == 0)
                            continue;
                        var q = new IntPoint(sx, sy);
                        double d = p.DistanceTo(ref q);
                        if (d <= SnapRadius && d < best)
                        {
                            best = d;
                            found = q;
                        }
                    }
                return found;
            }

            // The pixels of the straight line from a (excluded) to b (included).
            private static List<IntPoint> Line(IntPoint a, IntPoint b)
            {
                var points = new List<IntPoint>();
                int n = Math.Max(Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
                for (int i = 1; i <= n; i++)
                    points.Add(new IntPoint(a.x + (int)Math.Round((double)(b.x - a.x) * i / n), a.y + (int)Math.Round((double)(b.y - a.y) * i / n)));
                return points;
            }
        }

        /// <summary>
        /// Grows or shrinks the object under a point: its area becomes the region connected to the
        /// point above a level (ManualFillThreshold). The handler's result shows the change until
        /// the operation ends, which puts the result back as it was.
        /// </summary>
        public partial class ManualGrowShrinkOperation
        {
            private ushort[] mOriginalLabels;
            private ushort mOriginalHighestLabel;

            internal ManualGrowShrinkOperation(SegmentationHandler handler)
            {
                this.mHandler = handler;
                this.Objects = handler.GetObjects();
                this.ActiveLabel = -1;
            }

            /// <summary>
            /// Starts on the object at (x, y) with the level that just takes in all of it; false
            /// when there is no object there.
            /// </summary>
            public unsafe bool Begin(int x, int y)
            {
                SegmentationHandler h = this.mHandler;
                if (!h.IsObjectAt(x, y))
                    return false;
                ushort label = *Px16(h.mLabeledImage, x, y);
                int lowest = 255;
                this.mOriginalLabels = new ushort[h.mWidth * h.mHeight];
                for (int py = 0; py < h.mHeight; py++)
                    for (int px = 0; px < h.mWidth; px++)
                    {
                        ushort l = *Px16(h.mLabeledImage, px, py);
                        this.mOriginalLabels[py * h.mWidth + px] = l;
                        if (l == label)
                            lowest = Math.Min(lowest, *Px8(h.mSmoothedImage, px, py));
                    }
                this.mOriginalHighestLabel = h.mHighestLabel;
                this.mOriginalThresh = h.NewImage(Cv.IPL_DEPTH_8U);
                this.mFloodMask = h.NewImage(Cv.IPL_DEPTH_8U);
                NativeModule.cvCopy(h.mThreshMask, this.mOriginalThresh, null);
                NativeModule.cvCopy(h.mMarkerMask, this.mFloodMask, null);

                this.mFloodX = x;
                this.mFloodY = y;
                this.mFloodLevel = this.mInitialFloodLevel = (byte)Math.Min(255, 256 - lowest);
                this.ActiveLabel = label;
                this.IsActive = true;
                this.HasAdjusted = false;
                return true;
            }

            // Redoes the object from the saved result at the given level.
            private unsafe void Fill(byte level)
            {
                SegmentationHandler h = this.mHandler;
                this.Restore();
                h.FillThreshold(this.mFloodX, this.mFloodY, level);
                h.PrepareWS();
                h.CalcObjects();
                h.FilterObjects();
                this.ActiveLabel = *Px16(h.mLabeledImage, this.mFloodX, this.mFloodY);
                this.Objects = h.GetObjects();
            }

            private unsafe void Restore()
            {
                SegmentationHandler h = this.mHandler;
                NativeModule.cvCopy(this.mOriginalThresh, h.mThreshMask, null);
                NativeModule.cvCopy(this.mFloodMask, h.mMarkerMask, null);
                h.mHighestLabel = this.mOriginalHighestLabel;
                for (int py = 0; py < h.mHeight; py++)
                    for (int px = 0; px < h.mWidth; px++)
                        *Px16(h.mLabeledImage, px, py) = this.mOriginalLabels[py * h.mWidth + px];
            }

            internal override unsafe void Finish()
            {
                if (this.IsActive && this.mOriginalThresh != null)
                {
                    this.Restore();
                    this.mHandler.CalcObjects();
                    this.mHandler.FilterObjects();
                }
                this.IsActive = false;
                this.Dispose();
            }

            unsafe void FreeUnmanagedResources()
            {
                Release(ref this.mOriginalThresh);
                Release(ref this.mFloodMask);
                GC.KeepAlive(this);
            }
        }
    }
}
