/*
 * Builds small images in unmanaged memory through two helpers whose blocks each test frees in a
 * finally, and checks the image utilities on them against results worked out by hand. The checks
 * cover smoothing and amplifying bytes, the Brenner focus score, the float sum with NaN, object
 * size and its setting, and mesh indices and vertices for a sampled part. They also cover
 * composite reads across separate sources with counted Use and Release calls, random forest
 * training from CSV, and the point-on-segment test.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageProcessing.Feature;
using RENRIVAN.ImageProcessing.MachineLearning;
using RENRIVAN.ImageProcessing.OpenGL;
using RENRIVAN.ImageProcessing.Utils;
using Xunit;

namespace RENRIVAN.Tests.ImageProcessing
{
    /// <summary>
    /// The jobs of 012 on images the tests make: smoothing, amplifying, focus score, phase sum,
    /// object size, mesh building, composite images and the random forest.
    /// </summary>
    public class ImageProcessingTests
    {
        // An unmanaged 8-bit image of the given pixels, freed by the caller.
        private static IntPtr Gray8(byte[] pixels)
        {
            // Copies the array as it is, and the width and stride the caller passes decide how it
            // is read.
            IntPtr p = Marshal.AllocHGlobal(pixels.Length);
            Marshal.Copy(pixels, 0, p, pixels.Length);
            return p;
        }

        private static IntPtr Float32(float[] pixels)
        {
            // Four bytes per float, and the caller frees the block with Marshal.FreeHGlobal.
            IntPtr p = Marshal.AllocHGlobal(pixels.Length * 4);
            Marshal.Copy(pixels, 0, p, pixels.Length);
            return p;
        }

        // Discs of the given radius at the centres, value 1 on 0.
        private static float[] Discs(int w, int h, int r, params (int x, int y)[] centres)
        {
            // A pixel is 1 when it lies within r of any centre, edge included (<=), so a disc of
            // radius 10 spans 21 pixels across.
            var img = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (centres.Any(c => (x - c.x) * (x - c.x) + (y - c.y) * (y - c.y) <= r * r))
                        img[y * w + x] = 1;
            return img;
        }

        [Fact]
        public void SmoothImage_SpreadsAPointAndKeepsItsSum()
        {
            var pixels = new byte[21 * 21];
            // One bright pixel at the centre of a 21 x 21 image.
            pixels[10 * 21 + 10] = 255;
            IntPtr p = Gray8(pixels);
            try
            {
                // The stride is longer than the width: the pixels past the width are not touched.
                ImageProcessingUtils.SmoothImage(p, 21, 20, 21, 1.0);
                var result = new byte[pixels.Length];
                Marshal.Copy(p, result, 0, result.Length);
                // A sigma-1 Gaussian keeps about 1/(2π) ≈ 0.16 of the point at its centre, near 41
                // of 255, and the range allows for kernel size and rounding.
                Assert.InRange(result[10 * 21 + 10], 15, 60);
                Assert.True(result[10 * 21 + 11] > 0 && result[10 * 21 + 11] < result[10 * 21 + 10]);
                // The total stays near 255, less what rounding to bytes loses in the tails.
                Assert.InRange(result.Sum(b => (int)b), 200, 300);
                // Column 20 lies past the smoothed width and so stays 0.
                Assert.Equal(0, result[10 * 21 + 20]);

                // A sigma under half a pixel leaves the image as it is.
                ImageProcessingUtils.SmoothImage(p, 21, 21, 21, 0.4);
                var again = new byte[pixels.Length];
                Marshal.Copy(p, again, 0, again.Length);
                Assert.Equal(result, again);
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        [Fact]
        public void AmplifyImage_ScalesAndClamps()
        {
            IntPtr p = Gray8(new byte[] { 10, 100, 200, 0 });
            try
            {
                // Each byte is multiplied by 1.5: 10 becomes 15, 100 becomes 150, 200 gives 300
                // and is clamped to 255, and 0 stays 0.
                ImageProcessingUtils.AmplifyImage(p, 4, 4, 1, 1.5);
                var result = new byte[4];
                Marshal.Copy(p, result, 0, 4);
                Assert.Equal(new byte[] { 15, 150, 255, 0 }, result);
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        [Fact]
        public void BrennerSharpness_IsHigherForTheSharpImage()
        {
            var pixels = new byte[40 * 40];
            // The left half is 0 and the right half 200, with one vertical edge between columns 19
            // and 20.
            for (int y = 0; y < 40; y++)
                for (int x = 20; x < 40; x++)
                    pixels[y * 40 + x] = 200;
            IntPtr sharp = Gray8(pixels), blurred = Gray8(pixels);
            try
            {
                // Sigma 3 spreads the edge over several columns and lowers the squared
                // differences.
                ImageProcessingUtils.SmoothImage(blurred, 40, 40, 40, 3);
                // The expected 2 × 40 × 200² = 3,200,000 comes from columns 18 and 19, each 200
                // below the pixel two columns on.
                double s = ImageProcessingUtils.Sharpness_BrennerGradientSum(new IPImage(40, 40, IPImage.DataFormat.L8, sharp, 40) { Min = 0, Max = 255 });
                double b = ImageProcessingUtils.Sharpness_BrennerGradientSum(new IPImage(40, 40, IPImage.DataFormat.L8, blurred, 40) { Min = 0, Max = 255 });
                // Two columns step by 200 on each of the 40 rows.
                Assert.Equal(2 * 40 * 200.0 * 200.0, s, 1);
                // Blurring must at least halve the score.
                Assert.True(b < s / 2);
            }
            finally { Marshal.FreeHGlobal(sharp); Marshal.FreeHGlobal(blurred); }
        }

        [Fact]
        public void SumImage_AddsFloatPixelsSkippingNaN()
        {
            // A default format is the float phase format.
            IntPtr p = Float32(new float[] { 1.5f, 2f, 99f, float.NaN, -0.5f, 99f });
            try
            {
                // With stride 3 and width 2 the rows read 1.5, 2 and NaN, -0.5, and the two 99
                // values sit past the width. Skipping NaN gives 1.5 + 2 - 0.5 = 3.
                Assert.Equal(3.0, ImageProcessingUtils.SumImage(new IPImage(2, 2, default(IPImage.DataFormat), p, 3)));
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        [Fact]
        public void GetObjectSize_GivesTheDiameterOfTheObjects()
        {
            IntPtr p = Float32(Discs(100, 60, 10, (25, 30), (75, 30)));
            try
            {
                var image = new IPImage(100, 60, IPImage.DataFormat.Float32, p, 100) { Min = 0, Max = 1 };
                // The discs are 21 pixels across, and the range allows for how size is measured.
                // For a size of 20, (20 - 33) × 2/3 = -8.67 is cut to -8; any size above 19.5 and
                // up to 21 gives -8.
                Assert.InRange(ImageProcessingUtils.GetObjectSize(image), 19.5f, 21.5f);
                // The setting is the size's distance from 33 times two thirds, cut toward zero.
                Assert.Equal(-8f, ImageProcessingUtils.GetObjectSizeSetting(image));
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        [Fact]
        public unsafe void GridMesh_CoversThePartWithItsLastRowAndColumn()
        {
            // A 5 x 3 part at (-2, 10) sampled by 2: columns 0, 2, 4 and rows 0, 2.
            var rect = new Int32Rect(-2, 10, 5, 3);
            // The 64-entry index and vertex buffers exceed the six needed, and data holds the
            // values 0 to 14 of a 5-wide part, row-major.
            IntPtr indices = Marshal.AllocHGlobal(64 * 4), vertices = Marshal.AllocHGlobal(64 * 12), data = Float32(Enumerable.Range(0, 15).Select(i => (float)i).ToArray());
            try
            {
                // Sampling every 2nd pixel while keeping the last row and column gives 3 columns
                // by 2 rows, 6 vertices.
                int count = GlSupport.CreateMeshElementIntIndexes(rect, 2, indices);
                Assert.Equal(6, count);
                // Vertices are numbered row by row, 0 to 2 and then 3 to 5, and the indices pair
                // each column's top and bottom vertex in turn.
                Assert.Equal(new uint[] { 0, 3, 1, 4, 2, 5 }, Enumerable.Range(0, 6).Select(i => ((uint*)indices)[i]).ToArray());

                GlSupport.CreateMeshElementPlaneCoords(rect, 2, vertices);
                // Heights are the data values times 10.0, read with a row length of 5.
                GlSupport.CreateMeshElementHeights(rect, 2, data, 5, 10.0, vertices);
                // Each vertex is three floats (x, height, z), so vertex 5 starts at float 15.
                float* v = (float*)vertices;
                // The last vertex is pixel (4, 2) of the part: value 14, at x = -2 + 4, z = 10 + 2.
                Assert.Equal(new float[] { 2, 140, 12 }, new[] { v[15], v[16], v[17] });
            }
            finally { Marshal.FreeHGlobal(indices); Marshal.FreeHGlobal(vertices); Marshal.FreeHGlobal(data); }
        }

        /// <summary>
        /// Counts how often the composite asks for and gives back a source's pixels; Use returns
        /// the image itself.
        /// </summary>
        private class CountingInput : IPInputImage
        {
            public int Uses, Releases;
            public CountingInput(int w, int h, IntPtr data) : base(w, h, DataFormat.Float, data, w) { }
            public override IPImage Use() { Uses++; return this; }
            public override void Release() { Releases++; }
        }

        [Fact]
        public void CompositeImage_ReadsPartsAcrossItsSources()
        {
            IntPtr a = Float32(new float[] { 1, 1, 1, 1 }), b = Float32(new float[] { 2, 2, 2, 2 });
            IntPtr buffer = Marshal.AllocHGlobal(64);
            try
            {
                var left = new CountingInput(2, 2, a);
                var right = new CountingInput(2, 2, b);
                var composite = new CompositeImage();
                // The left source covers x 0..1 and the right covers x 3..4, so column 2 belongs
                // to neither.
                composite.AddSourceImage(left, 0, 0);
                composite.AddSourceImage(right, 3, 0);

                // The requested part is clipped to the composite, to x 0..4 and row 1 of its two
                // rows, giving 5 × 1.
                IntSize size = composite.GetPartSize(new IntRect(-5, 1, 100, 100), 1);
                Assert.Equal((5, 1), (size.width, size.height));
                composite.GetPartToBuffer(new IntRect(-5, 1, 100, 100), buffer, 1);
                var row = new float[5];
                Marshal.Copy(buffer, row, 0, 5);
                // Column 2 belongs to no source and reads 0.
                Assert.Equal(new float[] { 1, 1, 0, 2, 2 }, row);
                // The left source was used and released once each, so the Use was paired with a
                // Release.
                Assert.Equal((1, 1), (left.Uses, left.Releases));

                // A part that misses a source does not ask for its pixels.
                composite.GetPartToBuffer(new IntRect(3, 0, 2, 2), buffer, 2);
                // The part x 3..4 touches only the right source, so left stays at 1 use and right
                // reaches 2.
                Assert.Equal((1, 2), (left.Uses, right.Uses));
            }
            finally { Marshal.FreeHGlobal(a); Marshal.FreeHGlobal(b); Marshal.FreeHGlobal(buffer); }
        }

        [Fact]
        public void RandomForest_TrainsFromCsvAndClassifies()
        {
            // A new temporary folder, removed with all its files in the finally.
            string dir = Path.Combine(Path.GetTempPath(), "rf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Rows as the image quality export writes them: four names, three features, class.
                // The class is 1 when the first feature is above 0.5; unlabelled rows (-1) are
                // left out.
                var random = new Random(3);
                // The fixed seed of 3 makes the rows, and so the model, the same on every run.
                string csv = Path.Combine(dir, "train.csv");
                File.WriteAllLines(csv, Enumerable.Range(0, 200).Select(i =>
                {
                    double f0 = random.NextDouble(), f1 = random.NextDouble(), f2 = random.NextDouble();
                    // The test i % 10 == 9 marks 20 of the 200 rows unlabelled, which leaves 180
                    // for training.
                    int cls = i % 10 == 9 ? -1 : (f0 > 0.5 ? 1 : 0);
                    // The invariant culture writes '.' as the decimal mark, whatever the machine's
                    // culture.
                    return FormattableString.Invariant($"db;project;group;{i};{f0};{f1};{f2};{cls}");
                }));
                string modelFile = Path.Combine(dir, "train_model.csv");

                // Returns the out-of-bag success and writes the model to modelFile.
                float success = MachineLearningHelper.TrainRandomForestModelFromCSV(csv, 1000, 4, 4, modelFile);

                Assert.True(success > 0.9f, "out-of-bag success " + success);
                using (var model = new RandomTreeModel(modelFile))
                {
                    // Three feature columns follow the four names.
                    Assert.Equal(3, model.FeatureCount);
                    // A first feature of 0.9 is above 0.5 and gives class 1, while 0.1 gives class
                    // 0.
                    Assert.Equal(1f, model.Predict(new[] { 0.9f, 0.1f, 0.5f }));
                    Assert.Equal(0f, model.Predict(new[] { 0.1f, 0.9f, 0.5f }));
                    // A feature vector of the wrong length is refused.
                    Assert.Throws<ArgumentException>(() => model.Predict(new[] { 0.1f }));
                }
                // The training CSV is not a model file and fails to load with an IOException.
                Assert.Throws<IOException>(() => new RandomTreeModel(csv));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void IsOnLineBetween_AcceptsOnlyPointsOnTheSegment()
        {
            var a = new IntPoint(0, 0);
            var b = new IntPoint(4, 2);
            // (2, 1) lies midway along the segment from (0, 0) to (4, 2).
            Assert.True(ImageProcessingUtils.IsOnLineBetween(a, b, new IntPoint(2, 1)));
            // (6, 3), and (-2, -1) below, lie on the same line but beyond the ends.
            Assert.False(ImageProcessingUtils.IsOnLineBetween(a, b, new IntPoint(6, 3)));
            Assert.False(ImageProcessingUtils.IsOnLineBetween(a, b, new IntPoint(-2, -1)));
            // (2, 2) is off the line y = x/2.
            Assert.False(ImageProcessingUtils.IsOnLineBetween(a, b, new IntPoint(2, 2)));
        }
    }
}
