/*
 * Turns a phase image and its hologram into one flat list of floats that describe frame quality.
 * Both images are first rounded to byte levels by Levels. The phase levels feed every phase
 * feature: plain statistics, a Sobel gradient, histograms of both, texture measures and a
 * granulometry from Otsu masking and square openings. The hologram levels then give the pattern
 * features. The two images are measured separately, so their sizes need not match.
 */
using System;
using System.Collections.Generic;
using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageProcessing.Utils;

namespace RENRIVAN.ImageApplications.ImageQuality
{
    /// <summary>
    /// Holds no state. Computes the image quality features of a frame from its phase image
    /// (levels 0..255 over its Min..Max) and its hologram, in this order (FeatureCount in all):
    /// phase mean, gradient mean, phase standard deviation, gradient standard deviation (1 each);
    /// phase histogram and gradient histogram (HistogramBins each, shares of the pixels);
    /// texture (10, as TextureFeatureCalculator.Features); opening (OpeningSizes.Length: share of
    /// the bright pixels left after an opening of each size); hologram pattern (7: mean, standard
    /// deviation, gradient mean, Brenner sharpness per pixel, texture contrast and energy, share of
    /// saturated pixels).
    /// </summary>
    public class ImageQualityCalculator
    {
        public const int HistogramBins = 32;
        public static readonly int[] OpeningSizes = { 3, 5, 9, 17, 33 };
        public const int PatternFeatureCount = 7;
        /// <summary>
        /// The sum is 4 + 64 + 10 + 5 + 7 = 90 and is kept by hand, so the literals 10 and 5 must
        /// follow the texture count and OpeningSizes.Length.
        /// </summary>
        public const int FeatureCount = 4 + 2 * HistogramBins + 10 + 5 + PatternFeatureCount;

        public static unsafe List<float> CalculateFeatures(IPImage phase, IPImage hologram)
        {
            var features = new List<float>(FeatureCount);
            int w = phase.Width, h = phase.Height;
            // Computed once and shared by every phase feature below, so they all see the same
            // rounding.
            byte[] levels = Levels(phase);
            float[] grad = Gradient(levels, w, h);

            features.Add(Mean(levels));
            features.Add(Mean(grad));
            features.Add(Std(levels));
            features.Add(Std(grad));
            features.AddRange(Histogram(levels));
            features.AddRange(Histogram(grad));
            // Pinning keeps the pointer valid during the native-style call; the stride is w
            // because the level array is packed with no row padding.
            fixed (byte* p = levels)
                features.AddRange(TextureFeatureCalculator.Calculate(p, w, null, 0, w, h, TextureFeatureCalculator.GlcmDirections.GLCM_DIRECTIONS_ALL));
            features.AddRange(Openings(levels, w, h));

            byte[] holo = Levels(hologram);
            int hw = hologram.Width, hh = hologram.Height;
            features.Add(Mean(holo));
            features.Add(Std(holo));
            features.Add(Mean(Gradient(holo, hw, hh)));
            // Dividing by the pixel count makes the sharpness independent of image size; Max(1,
            // ...) keeps an empty image from dividing by zero.
            features.Add((float)(ImageProcessingUtils.Sharpness_BrennerGradientSum(hologram) / Math.Max(1, hw * hh)));
            fixed (byte* p = holo)
            {
                // Only contrast and energy of the hologram texture are kept, as the last two
                // pattern features but one.
                float[] t = TextureFeatureCalculator.Calculate(p, hw, null, 0, hw, hh, TextureFeatureCalculator.GlcmDirections.GLCM_DIRECTIONS_ALL);
                features.Add(t[(int)TextureFeatureCalculator.Features.Contrast]);
                features.Add(t[(int)TextureFeatureCalculator.Features.Energy]);
            }
            int saturated = 0;
            foreach (byte b in holo)
                if (b == 255)
                    saturated++;
            features.Add((float)saturated / Math.Max(1, holo.Length));
            return features;
        }

        private static byte[] Levels(IPImage image)
        {
            var levels = new byte[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    levels[y * image.Width + x] = (byte)(image.GetLevel(x, y) + 0.5f);
            return levels;
        }

        // Sobel gradient magnitude, a quarter of it so it stays within 0..255 for most images.
        private static float[] Gradient(byte[] img, int w, int h)
        {
            var g = new float[img.Length];
            // Border pixels are never visited and stay 0, and these zeros count in the gradient
            // mean and histogram; images narrower or shorter than 3 give an all-zero gradient. A
            // vertical step from 0 to 255 gives gx = 1020, gy = 0, so the value is 255, but a
            // diagonal edge can reach about 360.
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int i = y * w + x;
                    int gx = img[i - w + 1] + 2 * img[i + 1] + img[i + w + 1] - img[i - w - 1] - 2 * img[i - 1] - img[i + w - 1];
                    int gy = img[i + w - 1] + 2 * img[i + w] + img[i + w + 1] - img[i - w - 1] - 2 * img[i - w] - img[i - w + 1];
                    g[i] = (float)Math.Sqrt(gx * gx + gy * gy) / 4;
                }
            return g;
        }

        private static float Mean(byte[] v)
        {
            double s = 0;
            foreach (byte b in v)
                s += b;
            // Sums in double to limit rounding over many pixels; an empty array gives 0.
            return v.Length > 0 ? (float)(s / v.Length) : 0;
        }

        private static float Mean(float[] v)
        {
            double s = 0;
            foreach (float f in v)
                s += f;
            return v.Length > 0 ? (float)(s / v.Length) : 0;
        }

        private static float Std(byte[] v)
        {
            double m = Mean(v), s = 0;
            foreach (byte b in v)
                s += (b - m) * (b - m);
            // Population deviation: divides by n, not n - 1.
            return v.Length > 0 ? (float)Math.Sqrt(s / v.Length) : 0;
        }

        private static float Std(float[] v)
        {
            double m = Mean(v), s = 0;
            foreach (float f in v)
                s += (f - m) * (f - m);
            return v.Length > 0 ? (float)Math.Sqrt(s / v.Length) : 0;
        }

        private static float[] Histogram(byte[] v)
        {
            var hist = new float[HistogramBins];
            foreach (byte b in v)
                hist[b * HistogramBins / 256]++;
            for (int i = 0; i < HistogramBins; i++)
                hist[i] /= Math.Max(1, v.Length);
            return hist;
        }

        private static float[] Histogram(float[] v)
        {
            var hist = new float[HistogramBins];
            foreach (float f in v)
                hist[Math.Min(HistogramBins - 1, Math.Max(0, (int)(f * HistogramBins / 256)))]++;
            for (int i = 0; i < HistogramBins; i++)
                hist[i] /= Math.Max(1, v.Length);
            return hist;
        }

        // Granulometry: the share of the pixels above the Otsu level that an opening (erosion then
        // dilation by a square) of each size keeps.
        private static float[] Openings(byte[] levels, int w, int h)
        {
            var hist = new int[256];
            foreach (byte b in levels)
                hist[b]++;
            // The Otsu level splits the phase levels; only pixels strictly above it count as
            // bright.
            int level = ImageProcessingUtils.OtsuLevel(hist);
            var mask = new bool[levels.Length];
            int bright = 0;
            for (int i = 0; i < levels.Length; i++)
                if (mask[i] = levels[i] > level)
                    bright++;
            var result = new float[OpeningSizes.Length];
            for (int k = 0; k < OpeningSizes.Length; k++)
            {
                // Erosion first, then dilation, makes an opening: bright shapes narrower than the
                // square vanish, e.g. a lone 3×3 block survives size 3 but not size 5.
                bool[] opened = Square(Square(mask, w, h, OpeningSizes[k], false), w, h, OpeningSizes[k], true);
                int left = 0;
                foreach (bool b in opened)
                    if (b)
                        left++;
                // With no bright pixels every share is 0.
                result[k] = bright > 0 ? (float)left / bright : 0;
            }
            return result;
        }

        // Dilation (any) or erosion (all) over a square, rows then columns, with running counts.
        private static bool[] Square(bool[] src, int w, int h, int size, bool dilate)
        {
            // The radius is half the odd size, so sizes 3 to 33 give radii 1 to 16.
            int r = size / 2;
            var tmp = new bool[src.Length];
            var dst = new bool[src.Length];
            for (int pass = 0; pass < 2; pass++)
            {
                // The square is separable, so a row pass into tmp followed by a column pass into
                // dst gives the same result as a full square window.
                bool[] from = pass == 0 ? src : tmp, to = pass == 0 ? tmp : dst;
                int lines = pass == 0 ? h : w, n = pass == 0 ? w : h;
                for (int l = 0; l < lines; l++)
                {
                    int Index(int i) => pass == 0 ? l * w + i : i * w + l;
                    int set = 0;
                    // Preloads the window with positions 0..r-1, so the first step only needs to
                    // add position r.
                    for (int i = 0; i < Math.Min(r, n); i++)
                        if (from[Index(i)])
                            set++;
                    for (int i = 0; i < n; i++)
                    {
                        if (i + r < n && from[Index(i + r)])
                            set++;
                        if (i - r - 1 >= 0 && from[Index(i - r - 1)])
                            set--;
                        // The window is clipped at the image edge, so erosion there needs only the
                        // pixels inside; e.g. n = 10, r = 2, i = 0 gives a window of 3.
                        int window = Math.Min(n - 1, i + r) - Math.Max(0, i - r) + 1;
                        to[Index(i)] = dilate ? set > 0 : set == window;
                    }
                }
            }
            return dst;
        }
    }
}
