using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using RENRIVAN.Capture.Feed;
using RENRIVAN.Common;
using RENRIVAN.Reconstruction;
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
            HolographicReconstructSettings s = HolographicReconstructor.GetDefaultSettings(ProductCodes.HoloMonitorM4);
            HolographicReconstructor reconstructor = new HolographicReconstructor { Settings = s };

            Assert.Equal(ProductCodes.HoloMonitorM4, s.ProductCode);
            Assert.Equal(Tuple.Create(0.635, 20), Tuple.Create(s.LaserWavelengthUm, s.LensMagnification));
            // The M4 channel's 1024 pixels cut at 0.9 span the instrument's 0.567 mm field of view.
            Assert.Equal(0.567, s.HologramUmPerPixel * 1024 * 0.9 / 1000, 3);
            Assert.Equal(ReconstructionType.ASM, s.ReconstructionType);
            Assert.Equal(Tuple.Create(300.0, 2100.0), reconstructor.GetFocalDistanceUmLimits(false));
            Assert.Equal(Tuple.Create(300.0, 7000.0), reconstructor.GetFocalDistanceUmLimits(true));

            s.ReconstructionType = ReconstructionType.FDIFFRACT;
            reconstructor.Settings = s;
            Tuple<double, double> fresnel = reconstructor.GetFocalDistanceUmLimits(false);
            double low = 0, high = 0;
            new RENRIVAN.ImageReconstruct.Reconstruct().CalculateFocalRange_Fresnel((float)s.Calibration.HologramImageMinSizeFocalDistance,
                (float)s.Calibration.HologramImageMaxSizeFocalDistance, (float)s.ReconstructionRelativeCutSize, s.ReconstructionWidth, ref low, ref high);
            Assert.Equal(Tuple.Create(low, high), fresnel);
            Assert.True(low > 0 && low < high);
        }

        [Fact]
        public void FeedSelectionsReachThePlanAsItsOwnSelections()
        {
            var expected = new Dictionary<ImageFeedSettings.ImageSelection, (Channels, ChannelOptions)>
            {
                [ImageFeedSettings.HolographicPhase] = (Channels.GRAY, ChannelOptions.CYAN),
                [ImageFeedSettings.HolographicAmplitude] = (Channels.GRAY, ChannelOptions.GREEN),
                [ImageFeedSettings.Camera] = (Channels.RECONSTRUCTED, ChannelOptions.BLUE),
                [ImageFeedSettings.FFT2Phase] = (Channels.SPECTRAL, ChannelOptions.CYAN),
                [ImageFeedSettings.UncutAmplitude] = (Channels.PREPARED, ChannelOptions.GREEN),
            };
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
            HolographicFrameRequest a = new HolographicFrameRequest { UseAutoFocus = true, FocalDistanceUm = 1000 };
            HolographicFrameRequest b = new HolographicFrameRequest { UseAutoFocus = true, FocalDistanceUm = 1500, KeepSourceHologram = true };

            Assert.True(a.EquivalentTo(b));
            a.UseAutoFocus = b.UseAutoFocus = false;
            Assert.False(a.EquivalentTo(b));
        }

        [Fact]
        public void DiagnosticsContrastIsDeviationOverMean()
        {
            float[] pixels = new float[64 * 64];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (i % 2 == 0) ? 1.0f : 3.0f;
            IntPtr buffer = Marshal.AllocHGlobal(pixels.Length * 4);
            Marshal.Copy(pixels, 0, buffer, pixels.Length);

            float contrast = new ReconstructionHandler().CalculateContrast(buffer, 64, 64, 20);
            Marshal.FreeHGlobal(buffer);

            Assert.Equal(0.5, contrast, 3);
        }
    }
}
