/*
 * Builds phase images of Gaussian blobs, copies each into unmanaged memory as a float image, and
 * runs a segmentation handler over it as the program does: user settings become handler settings,
 * the image is set, Update runs, and the found objects are read back. Each test then checks one
 * part of that flow. The parts are object counts and shape measures, the splitting of joined
 * blobs, replay of stored manual steps, threshold methods and masks, the cell region gap,
 * interactive grow/shrink and boundary edits, and stored settings across revisions.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageProcessing;
using Xunit;

namespace RENRIVAN.Tests.ImageApplications
{
    /// <summary>
    /// Cell segmentation of phase images the tests make, driven as the program drives it: user
    /// settings expanded to handler settings, SetImage, Update, GetObjects.
    /// </summary>
    public class SegmentationTests
    {
        // Gaussian blobs (sigma, height 1) on a zero field.
        internal static float[] Blobs(int w, int h, double sigma, params (double x, double y)[] centres)
        {
            // Each pixel sums exp(-d²/2σ²) over all centres, so a lone centre peaks at 1. With σ =
            // 7 and centres 60 apart, as in the two-blob tests, the far blob adds exp(-3600/98),
            // about 1e-16, at each peak. The row-major index y*w+x matches the row stride of w
            // that Image passes.
            var img = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    img[y * w + x] = (float)centres.Sum(c => Math.Exp(-((x - c.x) * (x - c.x) + (y - c.y) * (y - c.y)) / (2 * sigma * sigma)));
            return img;
        }

        /// <summary>
        /// Owns one unmanaged copy of the pixels for as long as it lives; IP points into that
        /// memory, so IP must not be read after Dispose frees it.
        /// </summary>
        internal sealed class Image : IDisposable
        {
            public IntPtr Data;
            public IPImage IP;
            public Image(float[] pixels, int w, int h)
            {
                // Four bytes per float pixel.
                Data = Marshal.AllocHGlobal(pixels.Length * 4);
                Marshal.Copy(pixels, 0, Data, pixels.Length);
                // Min and Max give the value range from 0 to the largest pixel, about 1 for these
                // blobs; the last argument gives w as the row stride.
                IP = new IPImage(w, h, IPImage.DataFormat.Gray32Float, Data, w) { Min = 0, Max = pixels.Max() };
            }
            public void Dispose() => Marshal.FreeHGlobal(Data);
        }

        /// <summary>
        /// Returns a handler that already holds results, and the caller disposes it.
        /// UpdateMode.None is used for this first run, and the tests read results straight after
        /// it.
        /// </summary>
        private static SegmentationHandler Segment(float[] pixels, int w, int h, SegmentationUserSettings settings)
        {
            var handler = new SegmentationHandler();
            // The handler keeps its own copy: the caller's buffer is freed right after SetImage.
            using (var image = new Image(pixels, w, h))
                handler.SetImage(image.IP);
            handler.Update(settings.ToHandlerSettings(), SegmentationHandler.UpdateMode.None, CancellationToken.None);
            return handler;
        }

        [Fact]
        public void TwoBrightBlobsAreFoundAsTwoCells()
        {
            // At each centre the pixel is 1 plus about 1e-16 from the other blob, which is why
            // rawIntensityMax is checked between 0.99 and 1.01.
            using (var handler = Segment(Blobs(120, 80, 7, (30, 40), (90, 40)), 120, 80, SegmentationUserSettings.Defaults()))
            {
                // Sorting by centroidX puts the left blob at index 0 whatever order GetObjects
                // returns.
                var cells = handler.GetObjects().OrderBy(o => o.centroidX).ToList();
                Assert.Equal(2, cells.Count);
                // Precision 0 rounds both values to whole pixels before comparing, so a centroid
                // of 30.4 passes.
                Assert.Equal(30, cells[0].centroidX, 0);
                Assert.Equal(40, cells[0].centroidY, 0);
                Assert.Equal(90, cells[1].centroidX, 0);
                Assert.All(cells, c =>
                {
                    Assert.False(c.edge);
                    // Loose bounds, because a σ-7 blob's area above threshold depends on the level
                    // the defaults pick.
                    Assert.InRange(c.area, 200, 2000);
                    Assert.InRange(c.rawIntensityMax, 0.99f, 1.01f);
                    Assert.InRange(c.eccentricity, 0f, 0.4f);
                    Assert.InRange(c.irregularity, 0.9f, 1.4f);
                    Assert.True(c.perimeter.Length >= 2 * 20);
                    // Width and height are equal to the nearest pixel because the blob is round,
                    // in line with the low eccentricity bound above.
                    Assert.Equal(c.width, c.height, 0);
                });
                Assert.True(handler.IsObjectAt(30, 40));
                // The point (60, 5) lies between the blobs near the top edge, where each
                // contributes exp(-(900+1225)/98), effectively zero.
                Assert.False(handler.IsObjectAt(60, 5));
            }
        }

        [Fact]
        public void TouchingCellsAreSplitAtTheValleyBetweenThem()
        {
            // Two blobs whose threshold areas join: the markers keep them apart.
            using (var handler = Segment(Blobs(100, 60, 7, (38, 30), (62, 30)), 100, 60, SegmentationUserSettings.Defaults()))
            {
                // With centres 24 apart, the midpoint (50, 30) holds 2·exp(-144/98) ≈ 0.46 against
                // about 1.003 at each peak. A threshold below 0.46 therefore joins the blobs, and
                // only the dip between the peaks separates them.
                var cells = handler.GetObjects().OrderBy(o => o.centroidX).ToList();
                Assert.Equal(2, cells.Count);
                // The split can pull centroids off 38 and 62, hence ranges.
                Assert.InRange(cells[0].centroidX, 30, 45);
                Assert.InRange(cells[1].centroidX, 55, 70);
            }
        }

        [Fact]
        public void ManualSteps_AreReplayedOnlyFromTheFirstNewOne()
        {
            // settings is kept and edited below, and each edit reaches the handler only through a
            // fresh ToHandlerSettings call.
            var settings = SegmentationUserSettings.Defaults();
            using (var handler = Segment(Blobs(120, 80, 7, (30, 40), (90, 40)), 120, 80, settings))
            {
                var delete = new SegmentationManualStep { type = SegmentationManualStepType.Delete };
                // Delete takes its point in pars, here the left blob's centre (30, 40).
                delete.pars.Add(30);
                delete.pars.Add(40);
                settings.ManualSteps.Add(delete);
                var handlerSettings = settings.ToHandlerSettings();

                // UpdateRequired compares the new settings with those of the last Update, and the
                // added step makes a Full update necessary.
                Assert.True(handler.UpdateRequired(handlerSettings, SegmentationHandler.UpdateMode.Full));
                // Threshold mode does not reach the manual steps.
                Assert.False(handler.UpdateRequired(handlerSettings, SegmentationHandler.UpdateMode.Threshold));
                handler.Update(handlerSettings, SegmentationHandler.UpdateMode.Full, CancellationToken.None);
                // Once the update is applied, the same settings ask for no further work.
                Assert.False(handler.UpdateRequired(handlerSettings, SegmentationHandler.UpdateMode.Full));

                // The left blob is gone and only the right one, near x 90, remains.
                var cell = Assert.Single(handler.GetObjects());
                Assert.Equal(90, cell.centroidX, 0);
                Assert.False(handler.IsObjectAt(30, 40));

                // A new threshold level reruns the threshold and replays the step.
                settings.ThresholdLevel = 120;
                // Rerunning the threshold rebuilds both cells, so Single holds only if the stored
                // Delete step is applied again after it.
                handler.Update(settings.ToHandlerSettings(), SegmentationHandler.UpdateMode.Full, CancellationToken.None);
                Assert.Single(handler.GetObjects());
            }
        }

        [Fact]
        public void ThresholdMethods_GiveTheirLevelAndMask()
        {
            var settings = SegmentationUserSettings.Defaults();
            settings.ThresholdMethod = SegmentationThresholdMethod.Manual;
            settings.ThresholdLevel = 100;
            using (var handler = Segment(Blobs(60, 40, 6, (30, 20)), 60, 40, settings))
            {
                // The Manual method reports its level, 100, unchanged.
                Assert.Equal(100, handler.GetThresholdValue());
                // One byte per pixel for a 60 x 40 Gray8 mask with stride 60.
                IntPtr mask = Marshal.AllocHGlobal(60 * 40);
                try
                {
                    handler.GetThresholdMask(new IPImage(60, 40, IPImage.DataFormat.Gray8, mask, 60));
                    var bytes = new byte[60 * 40];
                    Marshal.Copy(mask, bytes, 0, bytes.Length);
                    // The index is y*60+x. (30, 20) is the blob centre and is set to 255; (2, 2)
                    // has a value of exp(-1108/72) ≈ 2e-7 and stays 0.
                    Assert.Equal(255, bytes[20 * 60 + 30]);
                    Assert.Equal(0, bytes[2 * 60 + 2]);
                    // A mask whose size differs from the image is refused rather than written.
                    Assert.Throws<ArgumentException>(() => handler.GetThresholdMask(new IPImage(10, 10, IPImage.DataFormat.Gray8, mask, 10)));
                }
                finally { Marshal.FreeHGlobal(mask); }

                // Each method runs on the same handler with level 128 and must still find exactly
                // one object; the message names the method that failed.
                foreach (var method in new[] { SegmentationThresholdMethod.Otsu, SegmentationThresholdMethod.OtsuBlocks, SegmentationThresholdMethod.AdaptiveMean,
                    SegmentationThresholdMethod.AdaptiveGaussian, SegmentationThresholdMethod.DoubleOtsu, SegmentationThresholdMethod.DoubleAdaptiveMean,
                    SegmentationThresholdMethod.AdaptiveTopHat, SegmentationThresholdMethod.MinikmumError })
                {
                    settings.ThresholdMethod = method;
                    settings.ThresholdLevel = 128;
                    handler.Update(settings.ToHandlerSettings(), SegmentationHandler.UpdateMode.Full, CancellationToken.None);
                    Assert.True(handler.GetObjects().Count == 1, method + " found " + handler.GetObjects().Count);
                }
                // Only the last method in the list sets the value read here, and it must fall
                // within 1 to 254.
                Assert.InRange(handler.GetThresholdValue(), 1, 254);
            }
        }

        [Fact]
        public void CellRegionGap_CountsThePixelsBetweenTheCellSheets()
        {
            // Cells fill the left and right quarters; the middle half is the wound.
            int w = 160, h = 60;
            // For i = 0..5 this gives x 10 or 30 on the left and x 130 or 150 on the right, at y
            // 10, 30 and 50: six cells per side.
            var centres = Enumerable.Range(0, 6).SelectMany(i => new[] { (10.0 + (i % 2) * 20, 10.0 + (i / 2) * 20), (130.0 + (i % 2) * 20, 10.0 + (i / 2) * 20) }).ToArray();
            using (var handler = Segment(Blobs(w, h, 7, centres), w, h, SegmentationUserSettings.Defaults()))
            {
                // -1 means the cell region has not been computed, and UpdateCellRegion must run
                // first.
                Assert.Equal(-1, handler.GetCellRegionGapPixelCount());
                handler.UpdateCellRegion(CancellationToken.None);
                // No centres lie between x 30 and x 130. Bounds of 40 to 80 columns times 60 rows
                // allow for how far each blob reaches past its centre.
                Assert.InRange(handler.GetCellRegionGapPixelCount(), 40 * 60, 80 * 60);
            }
        }

        [Fact]
        public void UpdateWithoutImage_Throws()
        {
            // With no SetImage, Update refuses to run rather than segmenting nothing.
            using (var handler = new SegmentationHandler())
                Assert.Throws<InvalidOperationException>(() =>
                    handler.Update(SegmentationUserSettings.Defaults().ToHandlerSettings(), SegmentationHandler.UpdateMode.Full, CancellationToken.None));
        }

        [Fact]
        public void GrowShrink_ChangesTheCellAndPutsItBackWhenEnded()
        {
            var settings = SegmentationUserSettings.Defaults();
            using (var handler = Segment(Blobs(120, 80, 7, (30, 40), (90, 40)), 120, 80, settings))
            {
                // Area of the left cell before the edit.
                int area = handler.GetObjects().OrderBy(o => o.centroidX).First().area;
                var op = handler.BeginInteractiveGrowShrink();
                // While one interactive operation is open, another cannot begin and null comes
                // back.
                Assert.Null(handler.BeginInteractiveDefineBoundary());
                // Begin picks the cell under the point, and true means a cell was hit.
                Assert.True(op.Begin(30, 40));
                op.Shrink(60);
                Assert.True(op.HasAdjusted);
                // Objects shows the edited state while the operation runs, and the handler's own
                // objects are restored once EndInteractive is called.
                Assert.True(op.Objects.OrderBy(o => o.centroidX).First().area < area);
                // The step is taken while the operation is still open.
                var step = op.GetStep();
                handler.EndInteractive();
                Assert.Equal(area, handler.GetObjects().OrderBy(o => o.centroidX).First().area);

                // The step repeats the edit.
                settings.ManualSteps.Add(step);
                // Replaying the recorded step through Update reproduces the shrink without any
                // interactive operation.
                handler.Update(settings.ToHandlerSettings(), SegmentationHandler.UpdateMode.Full, CancellationToken.None);
                Assert.True(handler.GetObjects().OrderBy(o => o.centroidX).First().area < area);
            }
        }

        [Fact]
        public void DefinedBoundary_BecomesOneCell()
        {
            var settings = SegmentationUserSettings.Defaults();
            using (var handler = Segment(Blobs(120, 80, 7, (30, 40)), 120, 80, settings))
            {
                var op = handler.BeginInteractiveDefineBoundary();
                // These are the four corners of a rectangle clear of the blob, from (80, 20) to
                // (110, 60).
                foreach (var (x, y) in new[] { (80, 20), (110, 20), (110, 60), (80, 60) })
                    op.Accept(x, y, false);
                // Hovering one pixel from the first point, (80, 20), counts as returning home and
                // closes the outline.
                op.Hover(81, 21, false);
                Assert.True(op.DrawPointAtHome && op.EnclosesArea);
                var step = op.GetStep();
                handler.EndInteractive();
                settings.ManualSteps.Add(step);
                handler.Update(settings.ToHandlerSettings(), SegmentationHandler.UpdateMode.Full, CancellationToken.None);

                var cells = handler.GetObjects().OrderBy(o => o.centroidX).ToList();
                Assert.Equal(2, cells.Count);
                // The cell covers the rectangle including its edges: 110-80+1 = 31 columns by
                // 60-20+1 = 41 rows, 1271 pixels. It sorts after the blob at x 30.
                Assert.Equal(31 * 41, cells[1].area);
            }
        }

        [Fact]
        public void StoredSettings_KeepTheManualStepsThroughRevision2()
        {
            var settings = SegmentationUserSettings.Defaults();
            var step = new SegmentationManualStep { type = SegmentationManualStepType.ManualFillThreshold };
            // The three values are compared, not interpreted, in this test.
            step.pars.AddRange(new ushort[] { 5, 6, 200 });
            settings.ManualSteps.Add(step);
            settings.ThresholdMethod = SegmentationThresholdMethod.DoubleAdaptiveGaussian;

            var loaded = new SegmentationUserSettings();
            // A round trip through the revision 2 stored form. Loaded and settings are two
            // distinct objects, so the True result relies on an == that compares content.
            loaded.LoadFromStoredSettings(settings.SaveToStoredSettings());
            Assert.True(loaded == settings);

            // Revision 1 codes: 5 with the Gaussian flag is the double adaptive Gaussian method.
            var r1 = new SegmentationUserSettings();
            // Revision 1 stores the method and the Gaussian flag as separate numbers, and the
            // manual steps as a byte array.
            r1.LoadFromStoredSettings(new StoredSegmentationSettingsR1 { ThresholdMethod = 5, ThresholdMethodAdaptiveGaussian = 1, MinObjectSize = 30, ManualSteps = new byte[] { 3, 5, 0, 6, 0, 200, 0, 9 } });
            Assert.Equal(SegmentationThresholdMethod.ThreshDoubleAdaptiveGaussian, r1.ThresholdMethod);
            // The byte form must load into one step equal to the one built above.
            Assert.True(r1.ManualSteps.Single() == step);
            // The old-revision flag stays set after a revision 1 load.
            Assert.True(r1.HasOldRevisionHandlerSettings());
        }
    }
}
