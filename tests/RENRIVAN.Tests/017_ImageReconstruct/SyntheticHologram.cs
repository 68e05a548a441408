using System;
using System.Numerics;
using System.Runtime.InteropServices;
using MathNet.Numerics.IntegralTransforms;
using RENRIVAN.ImageReconstruct;

namespace RENRIVAN.Tests.ImageReconstruct
{
    /// <summary>
    /// Off-axis holograms the tests make: an object wave recorded against a tilted plane
    /// reference, so its order lies at the spectrum position (0.25, 0.25) of quadrant 1, as the
    /// instruments' default calibration has it. The recorded wave is the conjugate of the one
    /// wanted, as the instruments record it (their results are inverted).
    /// </summary>
    internal static class SyntheticHologram
    {
        public const double WavelengthUm = 0.635;

        /// <summary>Unit-amplitude wave whose phase is step inside a disc (soft edge) and 0 outside.</summary>
        public static Complex[] PhaseDisc(int n, double radius, double step)
        {
            Complex[] o = new Complex[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    double r = Math.Sqrt((x - n / 2) * (x - n / 2) + (y - n / 2) * (y - n / 2));
                    o[y * n + x] = Complex.FromPolarCoordinates(1.0, step * 0.5 * (1.0 - Math.Tanh((r - radius) / 6.0)));
                }
            return o;
        }

        /// <summary>Angular spectrum propagation of a square field over z microns.</summary>
        public static Complex[] Propagate(Complex[] field, int n, double pitchUm, double z)
        {
            Complex[] f = (Complex[])field.Clone();
            Transform2D(f, n, false);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    double fx = (x < n / 2 ? x : x - n) / (n * pitchUm);
                    double fy = (y < n / 2 ? y : y - n) / (n * pitchUm);
                    double kz = Math.Sqrt(1.0 / (WavelengthUm * WavelengthUm) - fx * fx - fy * fy) - 1.0 / WavelengthUm;
                    f[y * n + x] *= Complex.FromPolarCoordinates(1.0, 2.0 * Math.PI * z * kz);
                }
            Transform2D(f, n, true);
            for (int i = 0; i < f.Length; i++)
                f[i] /= (double)n * n;
            return f;
        }

        // Unscaled square 2D transform by rows and columns.
        private static void Transform2D(Complex[] f, int n, bool inverse)
        {
            Complex[] line = new Complex[n];
            for (int pass = 0; pass < 2; pass++)
                for (int a = 0; a < n; a++)
                {
                    for (int b = 0; b < n; b++) line[b] = pass == 0 ? f[a * n + b] : f[b * n + a];
                    if (inverse) Fourier.Inverse(line, FourierOptions.NoScaling); else Fourier.Forward(line, FourierOptions.NoScaling);
                    for (int b = 0; b < n; b++) { if (pass == 0) f[a * n + b] = line[b]; else f[b * n + a] = line[b]; }
                }
        }

        /// <summary>
        /// A phase disc in focus at z microns from the sensor: the conjugate wave propagated back
        /// by z, as recorded.
        /// </summary>
        public static byte[] DefocusedPhaseDisc(int n, double pitchUm, double z, double radius, double step)
        {
            Complex[] o = PhaseDisc(n, radius, step);
            for (int i = 0; i < o.Length; i++)
                o[i] = Complex.Conjugate(o[i]);
            return Record(Propagate(o, n, pitchUm, -z), n);
        }

        /// <summary>
        /// |reference + wave|^2 scaled to 8 bits; the reference's tilt in cycles per pixel puts the
        /// wave's order at the spectrum position (0.5 - tiltX, 0.5 - tiltY).
        /// </summary>
        public static byte[] Record(Complex[] wave, int n, double tiltX = 0.25, double tiltY = 0.25)
        {
            double[] i = new double[n * n];
            double max = 0.0;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    Complex reference = Complex.FromPolarCoordinates(1.0, 2.0 * Math.PI * (tiltX * x + tiltY * y));
                    i[y * n + x] = (reference + wave[y * n + x]).Magnitude * (reference + wave[y * n + x]).Magnitude;
                    max = Math.Max(max, i[y * n + x]);
                }
            byte[] ret = new byte[n * n];
            for (int k = 0; k < ret.Length; k++)
                ret[k] = (byte)Math.Round(i[k] / max * 255.0);
            return ret;
        }

        public static Matrix ToMatrix(byte[] pixels, int width, int height)
        {
            Matrix m = new Matrix { Width = width, Height = height, pData = Reconstruct.AllocateMatrix(pixels.Length) };
            Marshal.Copy(pixels, 0, m.pData, pixels.Length);
            return m;
        }

        public static Matrix NewMatrix(int width, int height, int bytesPerPixel)
        {
            return new Matrix { Width = width, Height = height, pData = Reconstruct.AllocateMatrix(width * height * bytesPerPixel) };
        }

        public static float[] Floats(Matrix m)
        {
            float[] ret = new float[m.Width * m.Height];
            Marshal.Copy(m.pData, ret, 0, ret.Length);
            return ret;
        }

        /// <summary>Mean inside radius inner minus mean between outer and outer + 20 pixels, around the centre.</summary>
        public static double StepAcrossDisc(float[] v, int n, double inner, double outer)
        {
            double sumIn = 0, sumOut = 0;
            int nIn = 0, nOut = 0;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    double r = Math.Sqrt((x - n / 2) * (x - n / 2) + (y - n / 2) * (y - n / 2));
                    if (r < inner) { sumIn += v[y * n + x]; nIn++; }
                    else if (r > outer && r < outer + 20) { sumOut += v[y * n + x]; nOut++; }
                }
            return sumIn / nIn - sumOut / nOut;
        }
    }
}
