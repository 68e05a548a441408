/*
 * Exercises the reconstruction layer without WPF: the M4 default settings and the focal limits
 * they give, the mapping from feed selections to frame requests, request equivalence and the
 * diagnostics contrast. ReconstructM4 runs a full Fresnel reconstruction of a shipped emulator
 * hologram through 017's Reconstruct, and the last test checks that result for focus, cell phases,
 * scale and histogram. ReconstructM4 owns every unmanaged buffer it allocates except the phase
 * matrix it returns, which the caller must free after reading it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RENRIVAN.Capture.Feed;
using RENRIVAN.Common;
using RENRIVAN.ImageReconstruct;
using RENRIVAN.Reconstruction;
using RENRIVAN.Tests.HstudioNG.Main;
using Xunit;

namespace RENRIVAN.Tests.Reconstruction
{
    /// <summary>
    /// The parts of 013 that run without WPF: the M4's default settings and the focal limits they
    /// give, the feed's selections as the plan reads them, the request comparison and the
    /// diagnostics contrast. The reconstruction itself loads WPF
    /// bitmaps and pixel formats, so it is tested through 017's Reconstruct, which its plan calls.
    /// </summary>
    public class ReconstructionTests
    {
        [Fact]
        public void M4DefaultsCarryItsOpticsAndGiveTheFocalLimitsOfTheirMethod()
        {
            // The reconstructor below is given these settings, and the focal limits it reports
            // depend on the settings' ReconstructionType.
            HolographicReconstructSettings s = HolographicReconstructor.GetDefaultSettings(ProductCodes.HoloMonitorM4);
            HolographicReconstructor reconstructor = new HolographicReconstructor { Settings = s };

            Assert.Equal(ProductCodes.HoloMonitorM4, s.ProductCode);
            // Wavelength and magnification are compared as one tuple, so a failure shows both
            // values together.
            Assert.Equal(Tuple.Create(0.635, 20), Tuple.Create(s.LaserWavelengthUm, s.LensMagnification));
            // The M4 channel's 1024 pixels cut at 0.9 span the instrument's 0.567 mm field of view.
            Assert.Equal(0.567, s.HologramUmPerPixel * 1024 * 0.9 / 1000, 3);
            Assert.Equal(ReconstructionType.ASM, s.ReconstructionType);
            // Under ASM, the flag passed to GetFocalDistanceUmLimits changes only the upper limit:
            // false gives 2100 and true gives 7000, while the lower limit stays 300.
            Assert.Equal(Tuple.Create(300.0, 2100.0), reconstructor.GetFocalDistanceUmLimits(false));
            Assert.Equal(Tuple.Create(300.0, 7000.0), reconstructor.GetFocalDistanceUmLimits(true));

            // The type is switched to Fresnel and the settings are set again, so the next limits
            // come from the Fresnel branch.
            s.ReconstructionType = ReconstructionType.FDIFFRACT;
            reconstructor.Settings = s;
            Tuple<double, double> fresnel = reconstructor.GetFocalDistanceUmLimits(false);
            double low = 0, high = 0;
            // The expected range comes straight from 017's Fresnel formula, fed with the
            // calibration's min-size and max-size focal distances, the cut and the width. The test
            // therefore checks that the reconstructor hands exactly these inputs to that formula;
            // the casts match the formula's float parameters.
            new RENRIVAN.ImageReconstruct.Reconstruct().CalculateFocalRange_Fresnel((float)s.Calibration.HologramImageMinSizeFocalDistance,
                (float)s.Calibration.HologramImageMaxSizeFocalDistance, (float)s.ReconstructionRelativeCutSize, s.ReconstructionWidth, ref low, ref high);
            Assert.Equal(Tuple.Create(low, high), fresnel);
            // Guards against a collapsed or negative range, which would still satisfy the equality
            // above.
            Assert.True(low > 0 && low < high);
        }

        [Fact]
        public void FeedSelectionsReachThePlanAsItsOwnSelections()
        {
            // The channel and option each of the five feed selections must produce in its frame
            // request.
            var expected = new Dictionary<ImageFeedSettings.ImageSelection, (Channels, ChannelOptions)>
            {
                [ImageFeedSettings.HolographicPhase] = (Channels.GRAY, ChannelOptions.CYAN),
                [ImageFeedSettings.HolographicAmplitude] = (Channels.GRAY, ChannelOptions.GREEN),
                [ImageFeedSettings.Camera] = (Channels.RECONSTRUCTED, ChannelOptions.BLUE),
                [ImageFeedSettings.FFT2Phase] = (Channels.SPECTRAL, ChannelOptions.CYAN),
                [ImageFeedSettings.UncutAmplitude] = (Channels.PREPARED, ChannelOptions.GREEN),
            };
            // One settings object is reused, and each pass overwrites its selected channel before
            // building a new request.
            ImageFeedSettings settings = new ImageFeedSettings();

            foreach (var selection in expected)
            {
                settings.SelectedImageChannel = selection.Key;
                HolographicFrameRequest request = settings.ToFrameRequest();
                Assert.Equal(selection.Value, (request.Channel, request.ChannelOption));
            }
        }

        [Fact]
        public void RequestsDifferingInFocusAreEquivalentOnlyUnderAutofocus()
        {
            // The two requests differ in focal distance and in KeepSourceHologram.
            HolographicFrameRequest a = new HolographicFrameRequest { UseAutoFocus = true, FocalDistanceUm = 1000 };
            HolographicFrameRequest b = new HolographicFrameRequest { UseAutoFocus = true, FocalDistanceUm = 1500, KeepSourceHologram = true };

            // With autofocus on, both differences are ignored by EquivalentTo.
            Assert.True(a.EquivalentTo(b));
            // With autofocus off on both requests, the 1000 against 1500 focal distance makes them
            // different.
            a.UseAutoFocus = b.UseAutoFocus = false;
            Assert.False(a.EquivalentTo(b));
        }

        [Fact]
        public void DiagnosticsContrastIsDeviationOverMean()
        {
            // Alternating 1 and 3 give a mean of 2 and a standard deviation of 1, so deviation
            // over mean is 1 / 2 = 0.5.
            float[] pixels = new float[64 * 64];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (i % 2 == 0) ? 1.0f : 3.0f;
            // Four bytes per float pixel.
            IntPtr buffer = Marshal.AllocHGlobal(pixels.Length * 4);
            Marshal.Copy(pixels, 0, buffer, pixels.Length);

            float contrast = new ReconstructionHandler().CalculateContrast(buffer, 64, 64, 20);
            // The buffer is freed before the assertion, so a failing check does not leave it
            // allocated.
            Marshal.FreeHGlobal(buffer);

            Assert.Equal(0.5, contrast, 3);
        }

        /// <summary>
        /// A shipped emulator hologram through 017 the way the plan runs the M4's request
        /// (HolographicImagingChannel.GetReconstructor: Fresnel, the emulated camera's pixel, cut
        /// 0.9, 1024 wide; the feed's HolographicPhase with the background hologram): the default
        /// calibration, half-size preparation, autofocus from the max-size distance a quarter of the
        /// way to the min-size one, flipped and inverted. The caller frees the phase matrix.
        /// </summary>
        internal static Matrix ReconstructM4(string hologramName, ReconstructionResult result)
        {
            // The emulator hologram is n by n pixels of one byte each, and the phase output has
            // the same size.
            const int n = 1024;
            HolographicReconstructSettings s = HolographicReconstructor.GetDefaultSettings(ProductCodes.HoloMonitorM4);
            HolographicCalibration c = s.Calibration;
            // The filter centre is 0.5 minus the calibration's image-cut centre on each axis, and
            // its quadrant comes from the calibration.
            FFTFilterParams filter = new FFTFilterParams { filtrationFactor = 0.4, filtrationBorderFactor = 0.01, quadrant = c.Quadrant, relativeImageCenterX = 0.5 - c.ImageCutCenterX, relativeImageCenterY = 0.5 - c.ImageCutCenterY };
            // Autofocus searches from the max-size focal distance up to a quarter of the gap
            // toward the min-size distance. The sensor is the fixed pixel pitch times n on each
            // side.
            ReconstructionBuildParams build = new ReconstructionBuildParams
            {
                autoFocus = true, autoFocusType = AutoFocusTypes.MBTMINENTROPYLOW, focalDistanceRangeLow = c.HologramImageMaxSizeFocalDistance,
                focalDistanceRangeHigh = (c.HologramImageMinSizeFocalDistance - c.HologramImageMaxSizeFocalDistance) / 4 + c.HologramImageMaxSizeFocalDistance,
                reconstructionMagnification = 1.0, sensorSizeXUm = 5.2968755f * n, sensorSizeYUm = 5.2968755f * n, hologramUmPerPixel = s.HologramUmPerPixel,
                lensMagnification = s.LensMagnification, hologramImageMinSizeFocalDistance = c.HologramImageMinSizeFocalDistance,
                hologramImageMaxSizeFocalDistance = c.HologramImageMaxSizeFocalDistance, hologramLaserWaveLength = s.LaserWavelengthUm, relativeCutSize = 0.9,
                horizontalFlip = true, invertResult = true
            };
            Reconstruct r = new Reconstruct();
            Matrix hologram = new Matrix { Width = n, Height = n, pData = Marshal.AllocHGlobal(n * n) };
            // The prepared matrices are half size but hold 8 bytes per element: (n/2)^2 * 8 = n *
            // n * 2.
            Matrix preparedBackground = new Matrix { Width = n / 2, Height = n / 2, pData = Marshal.AllocHGlobal(n * n * 2) };
            Matrix prepared = new Matrix { Width = n / 2, Height = n / 2, pData = Marshal.AllocHGlobal(n * n * 2) };
            // One float per pixel for the phase result.
            Matrix phase = new Matrix { Width = n, Height = n, pData = Marshal.AllocHGlobal(n * n * 4) };
            // The background must be prepared first, because the sample hologram is then copied
            // into the same input buffer and overwrites it.
            Marshal.Copy(InstallationFilesTests.Pixels("M4_bg.png"), 0, hologram.pData, n * n);
            r.Prepare(hologram, preparedBackground, filter);
            // The border factor is changed between the two preparations: 0.01 for the background
            // and 0.005 for the sample.
            filter.filtrationBorderFactor = 0.005;
            Marshal.Copy(InstallationFilesTests.Pixels(hologramName), 0, hologram.pData, n * n);
            r.Prepare(hologram, prepared, filter);
            // Writes the phase into phase and fills result with the focal distance autofocus chose
            // and the scale.
            r.Reconstruction(prepared, preparedBackground, phase, build, result,
                new OutputMatrixSelection { outputMatrixType = OutputMatrixTypes.RECONSTRUCTIONRESULT, outputValueType = OutputValueTypes.PHASE, outputScaleType = OutputScaleTypes.LIN });
            // Only the intermediates are freed here; the returned phase is still owned by the
            // caller.
            Marshal.FreeHGlobal(hologram.pData);
            Marshal.FreeHGlobal(preparedBackground.pData);
            Marshal.FreeHGlobal(prepared.pData);
            return phase;
        }

        [Fact]
        public void M4FresnelRequestGivesTheEmulatorsCellsInPlace()
        {
            // Collects the focal distance and microns per pixel of the reconstruction.
            ReconstructionResult result = new ReconstructionResult();
            Matrix phase = ReconstructM4("M4.png", result);
            float[] v = new float[1024 * 1024];
            Marshal.Copy(phase.pData, v, 0, v.Length);
            double min = 0, max = 0;
            int maxPos = 0, minPos = 0;
            // 256 bins of 4-byte counts, freed as soon as the histogram has been computed.
            IntPtr histogram = Marshal.AllocHGlobal(256 * 4);
            // The histogram is taken over the exact min to max range found first.
            new Reconstruct().GetMaxMin(phase, ref min, ref max);
            new Reconstruct().GetHistogram(phase, min, max, ref maxPos, ref minPos, histogram);
            Marshal.FreeHGlobal(histogram);
            // The phase was already copied into v, so its unmanaged buffer can be released as
            // ReconstructM4 requires.
            Marshal.FreeHGlobal(phase.pData);

            // The emulator's cells of 2.6 and 2.2 rad at hologram pixels (520, 460) and (300, 340),
            // made in focus at 668: the cut 0.9 flipped puts them at (502, 455) and (746, 321).
            Assert.InRange(result.focalDistance, 660, 676);
            // Indexing is row * 1024 + column, so this reads column 502 of row 455.
            Assert.InRange(v[455 * 1024 + 502], 2.5, 2.7);
            Assert.InRange(v[321 * 1024 + 746], 2.0, 2.3);
            // A point away from both cells must read as flat background, close to zero phase.
            Assert.InRange(v[512 * 1024 + 100], -0.05, 0.05);
            // The field of view is the M4's 0.567 mm.
            Assert.Equal(0.567, result.micronsPerPixel * 1024 / 1000, 2);
            // The brightest phase is the 2.6 rad cell, with at most 0.1 of excess allowed.
            Assert.InRange(max - 2.6, 0, 0.1);
            // The fullest bin holds the flat background.
            Assert.InRange(maxPos, (int)(-min / (max - min) * 256) - 1, (int)(-min / (max - min) * 256) + 1);
        }
    }
}
