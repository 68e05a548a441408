/*
 * Tests the image applications on images made in code. The cases are panorama stitching of tiles
 * cut from one texture, cell tracking from hand-set scores, and image-quality features with a
 * random-forest classifier. They also cover pixel transform and sampling, and pinhole centre
 * detection. Texture and Crop give tiles with known relative offsets. Tile wraps pixels in
 * unmanaged memory and counts Use and Release calls, so the stitching test can check every image
 * was handed back. Unmanaged buffers are freed and temporary folders deleted in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RENRIVAN.ImageApplications.CenterDetection;
using RENRIVAN.ImageApplications.ImageQuality;
using RENRIVAN.ImageApplications.Stitching;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageProcessing.MachineLearning;
using Xunit;

namespace RENRIVAN.Tests.ImageApplications
{
    /// <summary>
    /// Stitching, tracking, image quality and the pixel tools of 010 on data the tests make.
    /// </summary>
    public class ImageApplicationsTests
    {
        // A smooth random texture.
        private static float[] Texture(int w, int h, int seed)
        {
            // A fixed seed makes the texture repeatable, with one blob centre per 150 pixels: 200
            // × 120 gives 160 centres.
            var random = new Random(seed);
            var centres = Enumerable.Range(0, w * h / 150).Select(_ => (random.NextDouble() * w, random.NextDouble() * h)).ToArray();
            return SegmentationTests.Blobs(w, h, 3, centres);
        }

        /// <summary>
        /// Copies the cw × ch window whose top-left is (x0, y0) out of a row-major image w pixels
        /// wide. The caller keeps the window inside the image, since the indexing is not checked.
        /// </summary>
        private static float[] Crop(float[] img, int w, int x0, int y0, int cw, int ch)
        {
            var c = new float[cw * ch];
            for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                    c[y * cw + x] = img[(y0 + y) * w + x0 + x];
            return c;
        }

        /// <summary>
        /// Owns an unmanaged float copy of the pixels, freed in Dispose. Use returns the same tile
        /// and only counts, as does Release, so the two totals can be compared after a build.
        /// </summary>
        private class Tile : IPInputImage
        {
            public int Uses, Releases;
            /// <summary>
            /// Four bytes per float are allocated, and the width is passed as the stride.
            /// </summary>
            public Tile(float[] pixels, int w, int h) : base(w, h, DataFormat.Float, Marshal.AllocHGlobal(pixels.Length * 4), w)
            {
                Marshal.Copy(pixels, 0, Data, pixels.Length);
            }
            public override IPImage Use() { Uses++; return this; }
            public override void Release() { Releases++; }
            public override void Dispose() { Marshal.FreeHGlobal(Data); }
        }

        [Fact]
        public void TwoOverlappingTilesAreStitchedAtTheirOffset()
        {
            float[] scene = Texture(200, 120, 1);
            // The right tile starts 70 pixels right and 6 down of the left one.
            using (var left = new Tile(Crop(scene, 200, 0, 10, 100, 90), 100, 90))
            using (var right = new Tile(Crop(scene, 200, 70, 16, 100, 90), 100, 90))
            using (var lone = new Tile(Texture(100, 90, 99), 100, 90))
            using (var builder = new PanoramaBuilder())
            {
                builder.AddInputImage(left, 0, 0);
                builder.AddInputImage(right, 0, 1);
                // The lone tile comes from an unrelated seed, so it shares no content with the
                // other two.
                builder.AddInputImage(lone);

                Assert.True(builder.Build(CancellationToken.None, null));

                IntRect a = builder.GetInputImageRect(left), b = builder.GetInputImageRect(right);
                Assert.Equal((70, 6), (b.x - a.x, b.y - a.y));
                // Left is cut at (0, 10) and right at (70, 16), both 100 × 90, so the panorama is
                // 70 + 100 = 170 wide and 6 + 90 = 96 high.
                Assert.Equal((170, 96), (builder.PanoramaSize.width, builder.PanoramaSize.height));
                // An image that matches none is left out.
                Assert.Equal(new IPInputImage[] { left, right }, builder.GetInputImagesUsed().OrderBy(i => i == left ? 0 : 1));
                // Asking for the rect of an image left out of the panorama throws
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => builder.GetInputImageRect(lone));
                // Every image asked for was handed back.
                Assert.All(new[] { left, right, lone }, t => Assert.Equal(t.Uses, t.Releases));
            }
        }

        [Fact]
        public void Build_StopsWhenCancelled()
        {
            using (var a = new Tile(Texture(64, 64, 2), 64, 64))
            using (var b = new Tile(Texture(64, 64, 3), 64, 64))
            using (var builder = new PanoramaBuilder())
            {
                builder.AddInputImage(a);
                builder.AddInputImage(b);
                // A token cancelled before the call is enough to stop Build.
                Assert.Throws<OperationCanceledException>(() => builder.Build(new CancellationToken(true), null));
            }
        }

        [Fact]
        public void Dispose_InsideItsUsingBlockFreesTheBuilderOnce()
        {
            using (var a = new Tile(Texture(64, 64, 2), 64, 64))
            using (var builder = new PanoramaBuilder())
            {
                builder.AddInputImage(a);
                // The block's own Dispose then finds nothing left to free.
                builder.Dispose();
            }
        }

        [Fact]
        public void Tracking_LinksCellsAndFindsMitosisAndApoptosis()
        {
            // Frame 1: cells 1 and 2. Frame 2: cell 1 went on from 1, cell 2 from 2, and cell 3
            // split off from 1. Frame 3: only cells 1 and 3 go on; cell 2 died in frame 2.
            var perFrame = new Dictionary<int, int> { { 1, 2 }, { 2, 3 }, { 3, 2 } };
            // Every detection gets the same count scores, with the best score, 0, at index 1 and
            // lower ones elsewhere.
            var counts = perFrame.SelectMany(kv => Enumerable.Range(1, kv.Value).Select(c =>
                new CountScore { trackFrameId = kv.Key, trackCellId = c, scores = new double[] { -5, 0, -5, -10, -15, -20, -25, -30, -35, -40 } })).ToList();
            // Each pair scores linking a cell to a cell of the next frame; only the links of the
            // scenario are listed, including frame-2 cell 3 going on as frame-3 cell 2.
            var migrations = new List<MigrationScore>
            {
                new MigrationScore { trackFrameId = 1, sourceTrackCellId = 1, targetTrackCellId = 1, scoreMigration = 0, scoreNoMigration = -4 },
                new MigrationScore { trackFrameId = 1, sourceTrackCellId = 1, targetTrackCellId = 3, scoreMigration = -1, scoreNoMigration = -2 },
                new MigrationScore { trackFrameId = 1, sourceTrackCellId = 2, targetTrackCellId = 2, scoreMigration = 0, scoreNoMigration = -4 },
                new MigrationScore { trackFrameId = 2, sourceTrackCellId = 1, targetTrackCellId = 1, scoreMigration = 0, scoreNoMigration = -4 },
                new MigrationScore { trackFrameId = 2, sourceTrackCellId = 3, targetTrackCellId = 2, scoreMigration = 0, scoreNoMigration = -4 },
            };
            // The only mitosis and apoptosis candidates score 0 against −3, so taking them is
            // favoured.
            var mitoses = new List<MitosisScore> { new MitosisScore { trackFrameId = 1, parentTrackCellId = 1, child1TrackCellId = 1, child2TrackCellId = 3, scoreMitosis = 0, scoreNoMitosis = -3 } };
            var apoptoses = new List<ApoptosisScore> { new ApoptosisScore { trackFrameId = 2, trackCellId = 2, scoreApoptosis = 0, scoreNoApoptosis = -3 } };
            // Appearance and disappearance cost −3 against 0 for every cell, so tracks are
            // expected to start and end only where the scenario says.
            var appearances = perFrame.SelectMany(kv => Enumerable.Range(1, kv.Value).Select(c => new AppearanceScore { trackFrameId = kv.Key, trackCellId = c, scoreAppearance = -3, scoreNoAppearance = 0 })).ToList();
            var disappearances = perFrame.SelectMany(kv => Enumerable.Range(1, kv.Value).Select(c => new DisappearanceScore { trackFrameId = kv.Key, trackCellId = c, scoreDisappearance = -3, scoreNoDisappearance = 0 })).ToList();

            using (var handler = new TrackingHandler())
            {
                handler.Setup(3, perFrame, counts, migrations, mitoses, apoptoses, appearances, disappearances, 10, 0);
                handler.Track(CancellationToken.None, null);

                // Each track becomes frame:cell pairs in order; for example, "2:3 3:2" is cell 3
                // of frame 2 followed by cell 2 of frame 3.
                var tracks = handler.GetCellTracks().ToDictionary(kv => kv.Key, kv => string.Join(" ", kv.Value.Select(e => e.Item1 + ":" + e.Item2)));
                var mitosis = Assert.Single(handler.GetMitoses());
                // The parent track ends at its split, so it holds only frame 1. The children carry
                // on from cells 1 and 3 of frame 2, and with cell 2's track that makes four.
                Assert.Equal("1:1", tracks[mitosis.Key]);
                Assert.Equal(new[] { "2:1 3:1", "2:3 3:2" }, new[] { tracks[mitosis.Value.Item1], tracks[mitosis.Value.Item2] }.OrderBy(s => s));
                int dying = Assert.Single(handler.GetApoptoses());
                Assert.Equal("1:2 2:2", tracks[dying]);
                Assert.Equal(4, tracks.Count);

                // Deleting the output leaves no tracks.
                handler.DeleteTrackingOutput();
                Assert.Empty(handler.GetCellTracks());
            }
        }

        [Fact]
        public void ImageQuality_ClassifiesWithAModelTrainedFromCsv()
        {
            string dir = Path.Combine(Path.GetTempPath(), "iq-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var buffers = new List<IntPtr>();
            // Allocates four bytes per pixel whatever the format; Gray8 pixels are narrowed to
            // single bytes before copying, and every buffer is kept for freeing in finally.
            IPInputImage Image(float[] pixels, int w, IPImage.DataFormat format, float max)
            {
                IntPtr p = Marshal.AllocHGlobal(pixels.Length * 4);
                buffers.Add(p);
                if (format == IPImage.DataFormat.Gray8)
                    Marshal.Copy(pixels.Select(v => (byte)v).ToArray(), 0, p, pixels.Length);
                else
                    Marshal.Copy(pixels, 0, p, pixels.Length);
                return new IPInputImage(w, pixels.Length / w, format, p, w) { Min = 0, Max = max };
            }
            try
            {
                // Texture values are scaled by 200 for the 8-bit hologram. A single blob gives the
                // sparse frame, and a full texture gives the dense one.
                var hologram = Image(Texture(64, 64, 5).Select(v => v * 200).ToArray(), 64, IPImage.DataFormat.Gray8, 255);
                var sparse = Image(SegmentationTests.Blobs(64, 64, 4, (20, 20)), 64, IPImage.DataFormat.Float32, 1);
                var dense = Image(Texture(64, 64, 6), 64, IPImage.DataFormat.Float32, 1);

                List<float> good = new ImageQualityCalculatorProbe().Features(sparse, hologram);
                List<float> bad = new ImageQualityCalculatorProbe().Features(dense, hologram);
                // The feature list must be as long as the calculator's own FeatureCount, 90.
                Assert.Equal(ImageQualityCalculator.FeatureCount, good.Count);
                Assert.Equal(90, good.Count);

                // Training rows around the two frames' features: class 0 near the sparse one,
                // class 1 near the dense one; the statistics leave features as they are.
                var random = new Random(4);
                string csv = Path.Combine(dir, "train.csv");
                // Sixty rows alternate class 0 (sparse features) and class 1 (dense). Each feature
                // is scaled by a random factor between 0.975 and 1.025. Invariant culture keeps
                // the decimal point whatever the machine's locale.
                File.WriteAllLines(csv, Enumerable.Range(0, 60).Select(i =>
                {
                    List<float> f = i % 2 == 0 ? good : bad;
                    // Each row starts with four label fields, then the features, and ends with its
                    // class.
                    return "db;p;g;" + i + ";" + string.Join(";", f.Select(v => (v * (1 + 0.05 * (random.NextDouble() - 0.5))).ToString(System.Globalization.CultureInfo.InvariantCulture))) + ";" + (i % 2);
                }));
                string model = Path.Combine(dir, "model.csv"), stats = Path.Combine(dir, "stats.csv");
                // Training must report a value above 0.9 on these well-separated rows.
                Assert.True(MachineLearningHelper.TrainRandomForestModelFromCSV(csv, 60, 91, 91, model) > 0.9f);
                File.WriteAllLines(stats, new[] { "A;" + string.Join(";", Enumerable.Repeat("0", 90)), "S;" + string.Join(";", Enumerable.Repeat("1", 90)) });

                using (var classifier = new ImageQualityClassifier(model, stats))
                {
                    // The sparse frame is expected to read as class 0 (false) and the dense one as
                    // class 1 (true).
                    Assert.False(classifier.Predict(sparse, hologram));
                    Assert.True(classifier.Predict(dense, hologram));
                }
                // A statistics row with two values instead of 90 is expected to be rejected when
                // the classifier is built.
                File.WriteAllLines(stats, new[] { "A;0;0" });
                Assert.Throws<InvalidDataException>(() => new ImageQualityClassifier(model, stats));
            }
            finally
            {
                buffers.ForEach(Marshal.FreeHGlobal);
                Directory.Delete(dir, true);
            }
        }

        // The classifier's features without a model.
        private class ImageQualityCalculatorProbe
        {
            /// <summary>
            /// Wraps the static feature calculation, so the features can be checked and written to
            /// the training file without a model.
            /// </summary>
            public List<float> Features(IPInputImage phase, IPInputImage hologram) => ImageQualityCalculator.CalculateFeatures(phase, hologram);
        }

        [Fact]
        public void Transform8BitMatrix_MovesTheImage()
        {
            var pixels = new byte[8 * 6];
            // One pixel of value 200 sits at (3, 2), index 2 × 8 + 3 = 19, in an 8 × 6 image with
            // stride 8.
            pixels[2 * 8 + 3] = 200;
            IntPtr p = Marshal.AllocHGlobal(pixels.Length);
            try
            {
                Marshal.Copy(pixels, 0, p, pixels.Length);
                // x' = x + 2, y' = y + 1.
                GraphicsTools.Transform8BitMatrix(p, 8, 8, 6, 1, 0, 2, 0, 1, 1);
                var result = new byte[pixels.Length];
                Marshal.Copy(p, result, 0, result.Length);
                // The pixel must land at (5, 3), index 3 × 8 + 5 = 29, and the total of 200 shows
                // it was not spread over neighbours.
                Assert.Equal(200, result[3 * 8 + 5]);
                Assert.Equal(200, result.Sum(b => b));
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        [Fact]
        public void SampleImage_TakesEverySamplingthPixelOfTheClampedRect()
        {
            // Each source pixel holds its own index, so a sampled value shows where it came from:
            // value = 10 × y + x.
            float[] src = Enumerable.Range(0, 10 * 4).Select(i => (float)i).ToArray();
            IntPtr s = Marshal.AllocHGlobal(src.Length * 4), d = Marshal.AllocHGlobal(64 * 4);
            try
            {
                Marshal.Copy(src, 0, s, src.Length);
                // The rect starts at (4, 1) and is clamped to the 10 × 4 image, leaving 6 × 3
                // pixels; every third pixel gives 2 × 1.
                var rect = new IntRect(4, 1, 100, 100);
                IntSize size = GraphicsTools.SampleImageSize(10, 4, rect, 3);
                Assert.Equal((2, 1), (size.width, size.height));
                GraphicsTools.SampleImage(s, 10, 4, 10, rect, d, size.width, size.height, size.width, 3);
                var result = new float[2];
                Marshal.Copy(d, result, 0, 2);
                // Row 1 at x = 4 and x = 7 gives 10 + 4 = 14 and 10 + 7 = 17.
                Assert.Equal(new float[] { 14, 17 }, result);
            }
            finally { Marshal.FreeHGlobal(s); Marshal.FreeHGlobal(d); }
        }

        [Fact]
        public void CenterDetection_FindsThePinholeLight()
        {
            // A 120 x 100 camera image: a dark level of 20 everywhere, a light spot at (70, 40).
            int w = 120, h = 100;
            float[] spot = SegmentationTests.Blobs(w, h, 5, (70, 40));
            var buffers = new List<IntPtr>();
            IPInputImage Gray(Func<int, float> value)
            {
                IntPtr p = Marshal.AllocHGlobal(w * h);
                buffers.Add(p);
                // Values are capped at 255 before the byte cast, so bright spots do not wrap
                // round.
                Marshal.Copy(Enumerable.Range(0, w * h).Select(i => (byte)Math.Min(255, value(i))).ToArray(), 0, p, w * h);
                return new IPInputImage(w, h, IPImage.DataFormat.Uint8, p, w) { Min = 0, Max = 255 };
            }
            try
            {
                var handler = new CenterDetectionHandler();
                var dark = Gray(i => 20);
                var hole = Gray(i => 20 + 200 * spot[i]);
                // The spot centre is found from the light image against the dark one; with no
                // light at all, NotFound comes back.
                Assert.Equal((70, 40), (handler.CalcCenterPointByLight(hole, dark).x, handler.CalcCenterPointByLight(hole, dark).y));
                Assert.Equal(CenterDetectionHandler.NotFound, handler.CalcCenterPointByLight(dark, dark));
                Assert.InRange(handler.CalcLightPerPixel(hole, dark), 1, 10);

                // The same spot moved 6 right and 3 down since the previous image.
                float[] moved = SegmentationTests.Blobs(w, h, 5, (76, 43));
                var now = Gray(i => 20 + 200 * moved[i]);
                IntPoint c = handler.CalcCenterPointByComparing(now, hole, dark);
                // Comparing against the previous light image gives the image centre (60, 50) moved
                // by the spot's shift, so (66, 53).
                Assert.Equal((w / 2 + 6, h / 2 + 3), (c.x, c.y));

                // Out of focus the same light spreads wider: the focus value drops.
                float[] wide = SegmentationTests.Blobs(w, h, 10, (70, 40));
                // The wider spot is also dimmer, 50 instead of 200, and its focus value must be
                // less than half the sharp spot's.
                Assert.True(handler.CalcZVal(hole, dark) > 2 * handler.CalcZVal(Gray(i => 20 + 50 * wide[i]), dark));
            }
            finally { buffers.ForEach(Marshal.FreeHGlobal); }
        }
    }
}
