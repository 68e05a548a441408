using MathNet.Numerics.IntegralTransforms;
using System;
using System.Numerics;

namespace RENRIVAN.ImageReconstruct
{
    /// <summary>
    /// A complex field sampled on a grid, stored row by row, with its pixel pitch in microns.
    /// </summary>
    internal sealed class ComplexPlane
    {
        public Complex[] Data;
        public int Width;
        public int Height;
        public double PitchX;
        public double PitchY;

        public ComplexPlane(int width, int height, double pitchX, double pitchY)
        {
            Width = width;
            Height = height;
            PitchX = pitchX;
            PitchY = pitchY;
            Data = new Complex[width * height];
        }
    }

    /// <summary>
    /// The numerical work behind Reconstruct: transforms, the order filter, propagation by the
    /// angular spectrum and the Fresnel transform, focus measures and resampling.
    /// </summary>
    internal static class FourierOptics
    {
        public const int HISTOGRAM_SIZE = 256;

        /// <summary>Non-negative remainder, so negative frequencies index from the end.</summary>
        public static int Mod(int value, int size)
        {
            int m = value % size;
            return m < 0 ? m + size : m;
        }

        /// <summary>Signed frequency of a transform index.</summary>
        public static int SignedIndex(int index, int size)
        {
            return index < (size + 1) / 2 ? index : index - size;
        }

        public static void Forward(Complex[] data, int width, int height)
        {
            Transform(data, width, height, false);
        }

        public static void Inverse(Complex[] data, int width, int height)
        {
            Transform(data, width, height, true);
            double scale = 1.0 / ((double)width * height);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] *= scale;
            }
        }

        /// <summary>
        /// Unscaled 2D transform, rows then columns: Math.NET's managed provider transforms one
        /// dimension only.
        /// </summary>
        public static void Transform(Complex[] data, int width, int height, bool inverse)
        {
            Complex[] row = new Complex[width];
            for (int y = 0; y < height; y++)
            {
                Array.Copy(data, y * width, row, 0, width);
                Transform(row, inverse);
                Array.Copy(row, 0, data, y * width, width);
            }
            Complex[] column = new Complex[height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    column[y] = data[y * width + x];
                }
                Transform(column, inverse);
                for (int y = 0; y < height; y++)
                {
                    data[y * width + x] = column[y];
                }
            }
        }

        private static void Transform(Complex[] samples, bool inverse)
        {
            if (inverse)
                Fourier.Inverse(samples, FourierOptions.NoScaling);
            else
                Fourier.Forward(samples, FourierOptions.NoScaling);
        }

        /// <summary>
        /// Moves the zero frequency (or the grid origin) from index 0 to the middle, or back with
        /// inverse set.
        /// </summary>
        public static Complex[] Center(Complex[] data, int width, int height, bool inverse)
        {
            int sx = inverse ? -(width / 2) : width / 2;
            int sy = inverse ? -(height / 2) : height / 2;
            Complex[] ret = new Complex[data.Length];
            for (int y = 0; y < height; y++)
            {
                int ty = Mod(y + sy, height) * width;
                int row = y * width;
                for (int x = 0; x < width; x++)
                {
                    ret[ty + Mod(x + sx, width)] = data[row + x];
                }
            }
            return ret;
        }

        /// <summary>
        /// Spectrum of an 8-bit hologram, its mean removed and its borders faded out over
        /// edgeSmoothSize pixels.
        /// </summary>
        public static unsafe Complex[] HologramSpectrum(Matrix hologram, int edgeSmoothSize)
        {
            int w = hologram.Width;
            int h = hologram.Height;
            byte* src = (byte*)hologram.pData.ToPointer();
            double mean = 0.0;
            for (int i = 0; i < w * h; i++)
            {
                mean += src[i];
            }
            mean /= (double)w * h;

            Complex[] data = new Complex[w * h];
            for (int y = 0; y < h; y++)
            {
                double wy = EdgeWeight(Math.Min(y, h - 1 - y), edgeSmoothSize);
                for (int x = 0; x < w; x++)
                {
                    double wx = EdgeWeight(Math.Min(x, w - 1 - x), edgeSmoothSize);
                    data[y * w + x] = (src[y * w + x] - mean) * wx * wy;
                }
            }
            Forward(data, w, h);
            return data;
        }

        private static double EdgeWeight(int distance, int edgeSmoothSize)
        {
            if (edgeSmoothSize <= 0 || distance >= edgeSmoothSize)
                return 1.0;
            return 0.5 * (1.0 - Math.Cos(Math.PI * (distance + 0.5) / edgeSmoothSize));
        }

        /// <summary>
        /// Weight of the order filter at a distance from its centre: one inside the radius, zero
        /// outside, with a raised-cosine border of the given width.
        /// </summary>
        public static double FilterWeight(double distance, double radius, double border)
        {
            if (border <= 0.0)
                return distance <= radius ? 1.0 : 0.0;
            double inner = radius - border / 2.0;
            if (distance <= inner)
                return 1.0;
            if (distance >= radius + border / 2.0)
                return 0.0;
            return 0.5 * (1.0 + Math.Cos(Math.PI * (distance - inner) / border));
        }

        /// <summary>
        /// Angular spectrum propagation over distance z (microns). The constant phase 2 pi z /
        /// lambda is left out, so a plane wave keeps its phase.
        /// </summary>
        public static ComplexPlane PropagateASM(ComplexPlane plane, Complex[] spectrum, double wavelength, double z)
        {
            int w = plane.Width;
            int h = plane.Height;
            double k2 = 1.0 / (wavelength * wavelength);
            ComplexPlane ret = new ComplexPlane(w, h, plane.PitchX, plane.PitchY);
            for (int y = 0; y < h; y++)
            {
                double fy = SignedIndex(y, h) / (h * plane.PitchY);
                for (int x = 0; x < w; x++)
                {
                    double fx = SignedIndex(x, w) / (w * plane.PitchX);
                    double arg = k2 - fx * fx - fy * fy;
                    if (arg > 0.0)
                    {
                        double phase = 2.0 * Math.PI * z * (Math.Sqrt(arg) - 1.0 / wavelength);
                        ret.Data[y * w + x] = spectrum[y * w + x] * Complex.FromPolarCoordinates(1.0, phase);
                    }
                }
            }
            Inverse(ret.Data, w, h);
            return ret;
        }

        /// <summary>
        /// Effective Fresnel distance: the wave front curvature of radius curvatureDistance (the
        /// distance of the smallest image, none when not positive) is taken out of distance d.
        /// </summary>
        public static double EffectiveFresnelDistance(double d, double curvatureDistance)
        {
            double inverse = 1.0 / d;
            if (curvatureDistance > 0.0)
                inverse -= 1.0 / curvatureDistance;
            return 1.0 / inverse;
        }

        /// <summary>
        /// Single transform Fresnel propagation over the effective distance: the field times the
        /// input chirp is transformed, the output chirp put back. The output pitch is lambda d /
        /// (N pitch), so the image size changes with the distance.
        /// </summary>
        public static ComplexPlane PropagateFresnel(ComplexPlane plane, double wavelength, double effectiveDistance)
        {
            int w = plane.Width;
            int h = plane.Height;
            double c = Math.PI / (wavelength * effectiveDistance);
            Complex[] data = (Complex[])plane.Data.Clone();
            Curve(data, w, h, plane.PitchX, plane.PitchY, wavelength, effectiveDistance);
            data = Center(data, w, h, true);
            Forward(data, w, h);
            data = Center(data, w, h, false);

            double outPitchX = wavelength * effectiveDistance / (w * plane.PitchX);
            double outPitchY = wavelength * effectiveDistance / (h * plane.PitchY);
            // Keeps the energy of the field: the sum of |u|^2 times the pixel area is unchanged; the
            // factor 1 / i of the Fresnel kernel keeps a plane wave's phase, as the angular spectrum does.
            Complex scale = new Complex(0.0, -plane.PitchX * plane.PitchY / (wavelength * effectiveDistance));
            ComplexPlane ret = new ComplexPlane(w, h, Math.Abs(outPitchX), Math.Abs(outPitchY));
            for (int y = 0; y < h; y++)
            {
                double py = (y - h / 2) * outPitchY;
                for (int x = 0; x < w; x++)
                {
                    double px = (x - w / 2) * outPitchX;
                    ret.Data[y * w + x] = data[y * w + x] * scale * Complex.FromPolarCoordinates(1.0, c * (px * px + py * py));
                }
            }
            return ret;
        }

        /// <summary>
        /// Multiplies a centred field by the spherical wave exp(i pi r^2 / (lambda radius)): takes
        /// out the curvature of a wave converging to a point at that distance.
        /// </summary>
        public static void Curve(Complex[] data, int w, int h, double pitchX, double pitchY, double wavelength, double radius)
        {
            double c = Math.PI / (wavelength * radius);
            for (int y = 0; y < h; y++)
            {
                double py = (y - h / 2) * pitchY;
                for (int x = 0; x < w; x++)
                {
                    double px = (x - w / 2) * pitchX;
                    data[y * w + x] *= Complex.FromPolarCoordinates(1.0, c * (px * px + py * py));
                }
            }
        }

        /// <summary>
        /// How much of the energy of the plane's Fresnel transform at distance d gathers in few
        /// pixels (sum |U|^4 over (sum |U|^2)^2); largest where the curvature of the wave front is
        /// taken out, so the image is smallest.
        /// </summary>
        public static double Concentration(ComplexPlane plane, double wavelength, double d)
        {
            ComplexPlane p = PropagateFresnel(plane, wavelength, d);
            double s2 = 0.0;
            double s4 = 0.0;
            foreach (Complex c in p.Data)
            {
                double i = c.Real * c.Real + c.Imaginary * c.Imaginary;
                s2 += i;
                s4 += i * i;
            }
            return s2 > 0.0 ? s4 / (s2 * s2) : 0.0;
        }

        /// <summary>
        /// The distance in [low, high] where measure is smallest: a scan of 41 steps, then a
        /// golden section search between the neighbours of the best step.
        /// </summary>
        public static double Minimize(Func<double, double> measure, double low, double high)
        {
            if (!(high > low))
                return low;
            const int steps = 40;
            double step = (high - low) / steps;
            double best = low;
            double bestValue = double.MaxValue;
            for (int i = 0; i <= steps; i++)
            {
                double d = low + i * step;
                double v = measure(d);
                if (v < bestValue)
                {
                    bestValue = v;
                    best = d;
                }
            }

            double a = Math.Max(low, best - step);
            double b = Math.Min(high, best + step);
            double g = (Math.Sqrt(5.0) - 1.0) / 2.0;
            double x1 = b - g * (b - a);
            double x2 = a + g * (b - a);
            double f1 = measure(x1);
            double f2 = measure(x2);
            for (int i = 0; i < 12; i++)
            {
                if (f1 < f2)
                {
                    b = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = b - g * (b - a);
                    f1 = measure(x1);
                }
                else
                {
                    a = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = a + g * (b - a);
                    f2 = measure(x2);
                }
            }
            double refined = (a + b) / 2.0;
            return measure(refined) <= bestValue ? refined : best;
        }

        /// <summary>
        /// Amplitude of the centred part of the plane that holds relativeCut of each side, every
        /// step-th pixel.
        /// </summary>
        public static double[] CutAmplitude(ComplexPlane plane, double relativeCut, int step, out int width, out int height)
        {
            int cw = CutSize(plane.Width, relativeCut);
            int ch = CutSize(plane.Height, relativeCut);
            int x0 = (plane.Width - cw) / 2;
            int y0 = (plane.Height - ch) / 2;
            width = cw / step;
            height = ch / step;
            double[] ret = new double[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    ret[y * width + x] = plane.Data[(y0 + y * step) * plane.Width + x0 + x * step].Magnitude;
                }
            }
            return ret;
        }

        public static int CutSize(int size, double relativeCut)
        {
            if (relativeCut <= 0.0 || relativeCut > 1.0)
                return size;
            return Math.Max(1, (int)(size * relativeCut));
        }

        /// <summary>
        /// Shannon entropy of the amplitude histogram, 256 bins from 0 to twice the mean amplitude.
        /// A phase object leaves the amplitude flat in focus, so the entropy is lowest there. With
        /// removeTrend the amplitude is first divided by its local mean (a box 1/8 of the width),
        /// so slow changes of the illumination do not count.
        /// </summary>
        public static double Entropy(double[] amplitude, int width, int height, bool removeTrend)
        {
            double[] a = removeTrend ? DivideByLocalMean(amplitude, width, height, Math.Max(1, width / 16)) : amplitude;
            double mean = 0.0;
            foreach (double v in a)
            {
                mean += v;
            }
            mean /= a.Length;
            if (mean <= 0.0)
                return 0.0;

            int[] histogram = new int[HISTOGRAM_SIZE];
            foreach (double v in a)
            {
                int bin = (int)(v / (2.0 * mean) * HISTOGRAM_SIZE);
                histogram[Math.Min(HISTOGRAM_SIZE - 1, Math.Max(0, bin))]++;
            }
            double entropy = 0.0;
            foreach (int count in histogram)
            {
                if (count > 0)
                {
                    double p = (double)count / a.Length;
                    entropy -= p * Math.Log(p);
                }
            }
            return entropy;
        }

        private static double[] DivideByLocalMean(double[] a, int width, int height, int radius)
        {
            // Summed-area table gives each box mean in constant time.
            double[] sum = new double[(width + 1) * (height + 1)];
            for (int y = 0; y < height; y++)
            {
                double row = 0.0;
                for (int x = 0; x < width; x++)
                {
                    row += a[y * width + x];
                    sum[(y + 1) * (width + 1) + x + 1] = sum[y * (width + 1) + x + 1] + row;
                }
            }
            double[] ret = new double[a.Length];
            for (int y = 0; y < height; y++)
            {
                int y0 = Math.Max(0, y - radius);
                int y1 = Math.Min(height, y + radius + 1);
                for (int x = 0; x < width; x++)
                {
                    int x0 = Math.Max(0, x - radius);
                    int x1 = Math.Min(width, x + radius + 1);
                    double box = sum[y1 * (width + 1) + x1] - sum[y0 * (width + 1) + x1] - sum[y1 * (width + 1) + x0] + sum[y0 * (width + 1) + x0];
                    double local = box / ((y1 - y0) * (x1 - x0));
                    ret[y * width + x] = local > 0.0 ? a[y * width + x] / local : 0.0;
                }
            }
            return ret;
        }

        /// <summary>
        /// Tenenbaum gradient: the mean squared Sobel gradient of the amplitude over the squared
        /// mean amplitude. Lowest in focus for a phase object.
        /// </summary>
        public static double Tenenbaum(double[] a, int width, int height)
        {
            double mean = 0.0;
            foreach (double v in a)
            {
                mean += v;
            }
            mean /= a.Length;
            double sum = 0.0;
            int count = 0;
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 1; x < width - 1; x++)
                {
                    int i = y * width + x;
                    double gx = a[i - width + 1] + 2 * a[i + 1] + a[i + width + 1] - a[i - width - 1] - 2 * a[i - 1] - a[i + width - 1];
                    double gy = a[i + width - 1] + 2 * a[i + width] + a[i + width + 1] - a[i - width - 1] - 2 * a[i - width] - a[i - width + 1];
                    sum += gx * gx + gy * gy;
                    count++;
                }
            }
            return (count > 0 && mean > 0.0) ? sum / count / (mean * mean) : 0.0;
        }

        /// <summary>
        /// Bilinear value of the plane at a fractional position, clamped to its edges.
        /// </summary>
        public static Complex Sample(ComplexPlane plane, double x, double y)
        {
            x = Math.Min(Math.Max(x, 0.0), plane.Width - 1);
            y = Math.Min(Math.Max(y, 0.0), plane.Height - 1);
            int x0 = (int)x;
            int y0 = (int)y;
            int x1 = Math.Min(x0 + 1, plane.Width - 1);
            int y1 = Math.Min(y0 + 1, plane.Height - 1);
            double fx = x - x0;
            double fy = y - y0;
            Complex top = plane.Data[y0 * plane.Width + x0] * (1 - fx) + plane.Data[y0 * plane.Width + x1] * fx;
            Complex bottom = plane.Data[y1 * plane.Width + x0] * (1 - fx) + plane.Data[y1 * plane.Width + x1] * fx;
            return top * (1 - fy) + bottom * fy;
        }
    }
}
