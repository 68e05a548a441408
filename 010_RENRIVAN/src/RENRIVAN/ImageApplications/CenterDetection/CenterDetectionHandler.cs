using System;
using RENRIVAN.ImageApplications.Stitching;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.ImageApplications.CenterDetection
{
    /// <summary>
    /// Finds the light that comes through a pinhole of the calibration target in camera images:
    /// each image has the dark image (taken at a spot without light) taken off it, pixel by pixel,
    /// levels 0..255 over each image's Min..Max. A point (-1000, -1000) means no hole was seen.
    /// </summary>
    public class CenterDetectionHandler
    {
        public static readonly IntPoint NotFound = new IntPoint(-1000, -1000);

        /// <summary>Fewer lit pixels than this are no hole.</summary>
        public const int MinSpotPixels = 10;

        /// <summary>
        /// The mean light per pixel above the dark image.
        /// </summary>
        public double CalcLightPerPixel(IPInputImage lightImage, IPInputImage darkImage)
        {
            float[] light = Light(lightImage, darkImage);
            double sum = 0;
            foreach (float v in light)
                sum += v;
            return light.Length > 0 ? sum / light.Length : 0;
        }

        /// <summary>
        /// The centre (light-weighted) of the pixels whose light is at least half the target light
        /// level; NotFound when fewer than MinSpotPixels are.
        /// </summary>
        public IntPoint CalcCenterPointByLight(IPInputImage holeImage, IPInputImage darkImage, float targetLightValue = 60)
        {
            float[] light = Light(holeImage, darkImage);
            int w = holeImage.Width;
            double sx = 0, sy = 0, sum = 0;
            int count = 0;
            for (int i = 0; i < light.Length; i++)
                if (light[i] >= targetLightValue / 2)
                {
                    sx += (i % w) * (double)light[i];
                    sy += (i / w) * (double)light[i];
                    sum += light[i];
                    count++;
                }
            if (count < MinSpotPixels || sum <= 0)
                return NotFound;
            return new IntPoint((int)Math.Round(sx / sum), (int)Math.Round(sy / sum));
        }

        /// <summary>
        /// Where the centre of the previous image (taken centred on the hole) lies in the new one:
        /// the image centre plus the shift, up to a quarter of the image either way, at which the
        /// previous image correlates best with the new one.
        /// </summary>
        public IntPoint CalcCenterPointByComparing(IPInputImage holeImage, IPInputImage previousImage, IPInputImage darkImage)
        {
            int w = holeImage.Width, h = holeImage.Height;
            float[] a = Light(holeImage, darkImage), b = Light(previousImage, darkImage);
            // Coarse search on images shrunk by 4, then two pixels either way at full size.
            const int f = 4;
            int cw = w / f, ch = h / f;
            float[] ca = Shrink(a, w, h, f), cb = Shrink(b, w, h, f);
            int bx = 0, by = 0;
            double best = double.MinValue;
            for (int dy = -ch / 4; dy <= ch / 4; dy++)
                for (int dx = -cw / 4; dx <= cw / 4; dx++)
                {
                    double s = Stitcher.OverlapCorrelation(ca, cw, ch, cb, cw, ch, dx, dy);
                    if (s > best)
                    {
                        best = s;
                        bx = dx;
                        by = dy;
                    }
                }
            int fx = bx * f, fy = by * f;
            best = double.MinValue;
            for (int dy = fy - f; dy <= fy + f; dy++)
                for (int dx = fx - f; dx <= fx + f; dx++)
                {
                    double s = Stitcher.OverlapCorrelation(a, w, h, b, w, h, dx, dy);
                    if (s > best)
                    {
                        best = s;
                        bx = dx;
                        by = dy;
                    }
                }
            return new IntPoint(w / 2 + bx, h / 2 + by);
        }

        /// <summary>
        /// Focus value of the light image (Brenner: sum of squared differences of pixels two
        /// apart, per pixel); highest at best focus.
        /// </summary>
        public double CalcZVal(IPInputImage image, IPInputImage darkImage)
        {
            float[] light = Light(image, darkImage);
            int w = image.Width;
            double sum = 0;
            for (int i = 0; i < light.Length; i++)
                if (i % w + 2 < w)
                {
                    double d = light[i + 2] - light[i];
                    sum += d * d;
                }
            return light.Length > 0 ? sum / light.Length : 0;
        }

        // The image less the dark image, at least 0; the images are asked for and handed back.
        private static float[] Light(IPInputImage image, IPInputImage darkImage)
        {
            IPImage img = image.Use();
            IPImage dark = darkImage.Use();
            try
            {
                if (img.Width != dark.Width || img.Height != dark.Height)
                    throw new ArgumentException("The image and the dark image must have the same size");
                var light = new float[img.Width * img.Height];
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                        light[y * img.Width + x] = Math.Max(0, img.GetLevel(x, y) - dark.GetLevel(x, y));
                return light;
            }
            finally
            {
                image.Release();
                darkImage.Release();
            }
        }

        private static float[] Shrink(float[] p, int w, int h, int f)
        {
            int sw = w / f, sh = h / f;
            var s = new float[sw * sh];
            for (int y = 0; y < sh * f; y++)
                for (int x = 0; x < sw * f; x++)
                    s[(y / f) * sw + x / f] += p[y * w + x] / (f * f);
            return s;
        }
    }
}
