/*
 * Tests Reconstruct on holograms made by the statically imported SyntheticHologram helpers: ASM
 * phase at a given focal distance, background compensation, autofocus, Fresnel focusing and the
 * min-size search, quadrant and centre calibration, the focal range and scale formulas, and the
 * result statistics. Filter, Build and Phase supply the shared filter, build parameters and output
 * selection, and ReconstructAsm prepares a hologram and an optional background before
 * reconstructing the phase.
 */
using System;
using System.Linq;
using System.Numerics;
using RENRIVAN.ImageReconstruct;
using Xunit;
using static RENRIVAN.Tests.ImageReconstruct.SyntheticHologram;

namespace RENRIVAN.Tests.ImageReconstruct
{
    /// <summary>
    /// The reconstruction module on holograms the tests make (256 x 256 pixels of 1 micron):
    /// phase at a focal distance, background compensation, autofocus, Fresnel focusing, the
    /// calibration searches, the focal range formulas and the result statistics.
    /// </summary>
    public class ReconstructTests
    {
        private const int N = 256;

        /// <summary>
        /// Quadrant 1 with the order centre at 0.25 of the width and height by default.
        /// </summary>
        private static FFTFilterParams Filter(double centerX = 0.25, double centerY = 0.25)
        {
            return new FFTFilterParams { filtrationFactor = 0.4, filtrationBorderFactor = 0.005, quadrant = 1, relativeImageCenterX = centerX, relativeImageCenterY = centerY };
        }

        /// <summary>
        /// A sensor of N microns over N pixels gives 1 micron pixels, and a cut size of 1.0 keeps
        /// the whole field. Autofocus searches from 300 to 2100.
        /// </summary>
        private static ReconstructionBuildParams Build(double focalDistance)
        {
            return new ReconstructionBuildParams
            {
                focalDistance = focalDistance, reconstructionMagnification = 1.0, sensorSizeXUm = N, sensorSizeYUm = N,
                hologramLaserWaveLength = WavelengthUm, lensMagnification = 20, relativeCutSize = 1.0, invertResult = true,
                focalDistanceRangeLow = 300, focalDistanceRangeHigh = 2100, autoFocusType = AutoFocusTypes.MBTMINENTROPYLOW
            };
        }

        /// <summary>
        /// A new selection is built on each access, so tests cannot share changes to it.
        /// </summary>
        private static OutputMatrixSelection Phase => new OutputMatrixSelection { outputMatrixType = OutputMatrixTypes.RECONSTRUCTIONRESULT, outputValueType = OutputValueTypes.PHASE, outputScaleType = OutputScaleTypes.LIN };

        /// <summary>Prepares a hologram by ASM and reconstructs it; returns the result values.</summary>
        private static float[] ReconstructAsm(Reconstruct r, byte[] hologram, byte[] background, ReconstructionBuildParams p, OutputMatrixSelection selection, ReconstructionResult result)
        {
            // ASM preparation keeps the full N by N size at 8 bytes per element, while the Fresnel
            // Prepare used below halves it.
            Matrix prepared = NewMatrix(N, N, 8);
            r.Prepare_ASM(ToMatrix(hologram, N, N), prepared, Filter(), p);
            // A null background means the reconstruction runs without compensation.
            Matrix preparedBackground = null;
            if (background != null)
            {
                preparedBackground = NewMatrix(N, N, 8);
                r.Prepare_ASM(ToMatrix(background, N, N), preparedBackground, Filter(), p);
            }
            // One float per pixel of output.
            Matrix output = NewMatrix(N, N, 4);
            r.Reconstruction_ASM(prepared, preparedBackground, output, p, result, selection);
            return Floats(output);
        }

        [Fact]
        public void AsmReconstructsThePhaseStepAtTheFocalDistance()
        {
            byte[] hologram = DefocusedPhaseDisc(N, 1.0, 1000, 40, 1.0);
            ReconstructionResult result = new ReconstructionResult();

            // The hologram is made at 1000 and reconstructed at 1000, so the step across the disc
            // should come back close to 1 rad.
            float[] inFocus = ReconstructAsm(new Reconstruct(), hologram, null, Build(1000), Phase, result);

            Assert.InRange(StepAcrossDisc(inFocus, N, 30, 52), 0.92, 1.08);
            Assert.Equal(1000, result.focalDistance);
            // 1 micron pixels through a lens magnification of 20 give 1 / 20 = 0.05 microns per
            // pixel.
            Assert.Equal(1.0 / 20, result.micronsPerPixel, 6);
        }

        [Fact]
        public void BackgroundHologramTakesOutTheSharedAberration()
        {
            // A quadratic phase of 0.0005 * r^2 about the centre; at a corner r^2 = 2 * 128^2 =
            // 32768, giving about 16.4 rad.
            Complex[] aberration = new Complex[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    aberration[y * N + x] = Complex.FromPolarCoordinates(1.0, 0.0005 * ((x - N / 2) * (x - N / 2) + (y - N / 2) * (y - N / 2)));
            Complex[] o = PhaseDisc(N, 40, 1.0).Select(Complex.Conjugate).ToArray();
            // The object wave is propagated by -1000 and then multiplied by the aberration, so
            // both the hologram and the background carry the same aberration.
            Complex[] wave = Propagate(o, N, 1.0, -1000).Zip(aberration, (a, b) => a * b).ToArray();
            byte[] hologram = Record(wave, N);
            byte[] background = Record(aberration, N);

            float[] plain = ReconstructAsm(new Reconstruct(), hologram, null, Build(1000), Phase, new ReconstructionResult());
            float[] compensated = ReconstructAsm(new Reconstruct(), hologram, background, Build(1000), Phase, new ReconstructionResult());

            Assert.InRange(StepAcrossDisc(compensated, N, 30, 52), 0.92, 1.08);
            // After compensation the ring around the disc must be nearly flat, while the
            // uncompensated result must spread by more than 0.25.
            Assert.InRange(RingSpread(compensated), 0.0, 0.1);
            Assert.True(RingSpread(plain) > 0.25);
        }

        // Standard deviation of the values in the background ring around the disc.
        private static double RingSpread(float[] v)
        {
            // Pixels between 55 and 75 pixels from the image centre at (128, 128).
            var ring = Enumerable.Range(0, N * N).Where(i => { double r = Math.Sqrt(Math.Pow(i % N - N / 2, 2) + Math.Pow(i / N - N / 2, 2)); return r > 55 && r < 75; }).Select(i => (double)v[i]).ToArray();
            double mean = ring.Average();
            return Math.Sqrt(ring.Select(x => (x - mean) * (x - mean)).Average());
        }

        [Fact]
        public void AutofocusFindsTheDistanceTheHologramWasMadeAt()
        {
            byte[] hologram = DefocusedPhaseDisc(N, 1.0, 1200, 40, 1.0);
            // Build(0) gives no usable distance, so the 1200 can only come from autofocus
            // searching 300 to 2100.
            ReconstructionBuildParams p = Build(0);
            p.autoFocus = true;
            ReconstructionResult result = new ReconstructionResult();

            float[] phase = ReconstructAsm(new Reconstruct(), hologram, null, p, Phase, result);

            Assert.InRange(result.focalDistance, 1150, 1250);
            Assert.InRange(StepAcrossDisc(phase, N, 30, 52), 0.9, 1.1);
        }

        [Fact]
        public void FresnelFocusesASphericalWaveIntoAPointAtItsRadius()
        {
            // A wave from a point 3000 units away: its Fresnel transform at that distance is a spot.
            Complex[] wave = new Complex[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    wave[y * N + x] = Complex.FromPolarCoordinates(1.0, -Math.PI * ((x - N / 2) * (x - N / 2) + (y - N / 2) * (y - N / 2)) / (WavelengthUm * 3000));
            Matrix hologram = ToMatrix(Record(wave, N), N, N);
            Reconstruct r = new Reconstruct();
            // Fresnel preparation gives an N / 2 square matrix.
            Matrix prepared = NewMatrix(N / 2, N / 2, 8);
            r.Prepare(hologram, prepared, Filter());
            OutputMatrixSelection amplitude = new OutputMatrixSelection { outputMatrixType = OutputMatrixTypes.RECONSTRUCTIONRESULT, outputValueType = OutputValueTypes.AMPLITUDE };

            // Pixels of 10 microns: Fresnel distances count in units of 100 microns.
            Func<double, ReconstructionBuildParams> build = d => { ReconstructionBuildParams p = Build(d); p.sensorSizeXUm = p.sensorSizeYUm = 10 * N; return p; };
            // Peak amplitude over mean amplitude, which is high when the wave collapses into a
            // spot.
            Func<double, double> peakOverMean = d =>
            {
                Matrix output = NewMatrix(N / 2, N / 2, 4);
                r.Reconstruction(prepared, null, output, build(d), new ReconstructionResult(), amplitude);
                float[] v = Floats(output);
                return v.Max() / v.Average();
            };

            // In focus at 3000, the spot must stand out more than 20 times as strongly as at 2000.
            Assert.True(peakOverMean(3000) > 20 * peakOverMean(2000));
            // The min-size search between 1200 and 7000 must land near the 3000 the wave was made
            // with.
            Assert.InRange(r.FindImageMinSizeFocalDistance(prepared, build(0), 1200, 7000), 2900, 3100);
        }

        [Fact]
        public void CalibrationFindsTheQuadrantAndCentreOfTheOrder()
        {
            Complex[] o = PhaseDisc(N, 40, 1.0);
            Reconstruct r = new Reconstruct();
            float cx = 0, cy = 0;

            // The 0.22 and 0.28 used to record the hologram come back as cy and cx respectively.
            Matrix left = ToMatrix(Record(o, N, 0.22, 0.28), N, N);
            Matrix prepared = NewMatrix(N / 2, N / 2, 8);
            r.Prepare(left, prepared, Filter());
            r.GetImageCenter(prepared, Build(0), ref cx, ref cy, null);

            Assert.Equal(1, r.GetImageQuadrant(left));
            Assert.Equal(0.28, cx, 2);
            Assert.Equal(0.22, cy, 2);
            // Negating the first offset moves the order into quadrant 2.
            Assert.Equal(2, r.GetImageQuadrant(ToMatrix(Record(o, N, -0.22, 0.28), N, N)));
        }

        [Fact]
        public void FocalRangeAndScaleFormulasAgree()
        {
            Reconstruct r = new Reconstruct();
            double low = 0, high = 0;

            // For width 1024 the high end of the Fresnel range equals the optimal distance at
            // 1024, and the low end equals the optimal distance at 2048.
            r.CalculateFocalRange_Fresnel(2551.76f, 645.898f, 0.7f, 1024, ref low, ref high);
            float optimal = r.CalculateOptimalFocalDistance(2551.76f, 645.898f, 0.7f, 1024);
            float full = r.CalculateOptimalFocalDistance(2551.76f, 645.898f, 0.7f, 2048);

            Assert.Equal(optimal, high, 1);
            Assert.Equal(full, low, 1);
            Assert.True(low < high && high < 2551.76);
            // mp = 2551.76 / 1000 - 1; 0.1 / 20 / mp * 0.635 / (1280 * 0.5 * 5.2) * 1e6
            Assert.Equal(0.6148, r.CalculateXYScaleMicronsPerPixel(1280, 1000, 2551.76, 5.2, 0.635, 20), 3);
            // The ASM range for these inputs is fixed at 300 to 2100, matching the M4 defaults.
            r.CalculateFocalRange_ASM(2551.76f, 645.898f, ref low, ref high);
            Assert.Equal(Tuple.Create(300.0, 2100.0), Tuple.Create(low, high));
        }

        [Fact]
        public void MaxMinAndHistogramCoverTheResult()
        {
            // A 4 by 2 matrix of floats.
            Matrix m = NewMatrix(4, 2, 4);
            System.Runtime.InteropServices.Marshal.Copy(new float[] { -1, 0, 0, 0, 1, 1, 2, 3 }, 0, m.pData, 8);
            // AllocateMatrix and FreeMatrix are used as a pair for the histogram's 256 counts.
            IntPtr histogram = Reconstruct.AllocateMatrix(256 * 4);
            Reconstruct r = new Reconstruct();
            double min = 0, max = 0;
            int maxPos = 0, minPos = 0;

            r.GetMaxMin(m, ref min, ref max);
            r.GetHistogram(m, min, max, ref maxPos, ref minPos, histogram);
            int[] bins = new int[256];
            System.Runtime.InteropServices.Marshal.Copy(histogram, bins, 0, 256);
            Reconstruct.FreeMatrix(histogram);

            Assert.Equal(Tuple.Create(-1.0, 3.0), Tuple.Create(min, max));
            Assert.Equal(8, bins.Sum());
            // Bin = (v - min) / (max - min) * 256. With min -1 and max 3: -1 falls in bin 0, each
            // 0 in bin 64, 1 in bin 128, 2 in bin 192, and 3 gives 256, which lands in the last
            // bin, 255.
            Assert.Equal(new[] { 1, 3, 2, 1, 1 }, new[] { bins[0], bins[64], bins[128], bins[192], bins[255] });
            // Bin 64 holds the three zeros, more than any other bin.
            Assert.Equal(64, maxPos);
        }
    }
}
