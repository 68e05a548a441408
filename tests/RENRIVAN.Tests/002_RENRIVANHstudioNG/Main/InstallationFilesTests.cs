using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using RENRIVAN.HAL.M4;
using RENRIVAN.ImageApplications.ImageQuality;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageReconstruct;
using Xunit;

namespace RENRIVAN.Tests.HstudioNG.Main
{
    /// <summary>
    /// The installation data 002 ships for the image quality model and the built-in M4 emulator,
    /// as the build copies it beside the program (Installation\ to the output root).
    /// </summary>
    public class InstallationFilesTests
    {
        private const int Size = 1024;
        private static readonly string Installation = Path.GetDirectoryName(new Uri(typeof(InstallationFilesTests).Assembly.CodeBase).LocalPath);
        private static readonly string EmulatorSettings = Path.Combine(Installation, "Emulator", "Settings");

        // The 8-bit pixels of a shipped emulator image, as the emulated cameras copy them.
        private static byte[] Pixels(string name)
        {
            using (var bitmap = new Bitmap(Path.Combine(EmulatorSettings, "NG", name)))
            {
                Assert.Equal(new Size(Size, Size), bitmap.Size);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, Size, Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var argb = new byte[Size * Size * 4];
                Marshal.Copy(data.Scan0, argb, 0, argb.Length);
                bitmap.UnlockBits(data);
                var pixels = new byte[Size * Size];
                for (int i = 0; i < pixels.Length; i++)
                    pixels[i] = argb[4 * i];
                return pixels;
            }
        }

        private static IPInputImage Image(IntPtr data, IPImage.DataFormat format, float min, float max)
        {
            return new IPInputImage(Size, Size, format, data, Size) { Min = min, Max = max };
        }

        [Fact]
        public void EmulatorFiles_SettingsLoadThroughM4SettingsFiles_AndImagesHaveTheCameraSize()
        {
            var settings = new M4Settings();
            settings.Camera.Name = null;
            settings.Stage.X.StepsPerMm = 0;
            settings.StageToBody.PlateCenterXStep = 0;
            settings.Fluorescence.ScaleX = 0;

            var files = new M4SettingsFiles(EmulatorSettings);
            files.LoadToSettings(settings);

            Assert.True(files.CameraSettingsPresent && files.StageSettingsPresent && files.StageToBodySettingsPresent && files.FluorescenceSettingsPresent);
            Assert.Equal("Unknown", settings.Camera.Name);
            Assert.Equal(83990.0, settings.Stage.X.StepsPerMm);
            Assert.Equal(4622000, settings.StageToBody.PlateCenterXStep);
            Assert.Equal(1f, settings.Fluorescence.ScaleX);
            foreach (string image in new[] { "M4.png", "M4_bg.png", "fls_A.png", "fls_B.png", "fls_blank.png" })
                Pixels(image);
        }

        [Fact]
        public void ModelFiles_LoadAndTellTheEmulatorsCellsFromItsEmptyField()
        {
            string ml = Path.Combine(Installation, "ML");
            using (var classifier = new ImageQualityClassifier(Path.Combine(ml, "imQltMdl.renrivan"), Path.Combine(ml, "imQltMdlS.renrivan")))
            {
                Assert.False(Predict(classifier, "M4.png"));
                Assert.True(Predict(classifier, "M4_bg.png"));
            }
        }

        // Reconstructs the emulator's hologram in focus (017, angular spectrum at 1500 microns, the
        // M4's default order centre) and classifies the phase image with the hologram.
        private static bool Predict(ImageQualityClassifier classifier, string hologramName)
        {
            var reconstruct = new Reconstruct();
            var hologram = new Matrix { Width = Size, Height = Size, pData = Marshal.AllocHGlobal(Size * Size) };
            var prepared = new Matrix { Width = Size, Height = Size, pData = Marshal.AllocHGlobal(Size * Size * 8) };
            var phase = new Matrix { Width = Size, Height = Size, pData = Marshal.AllocHGlobal(Size * Size * 4) };
            try
            {
                Marshal.Copy(Pixels(hologramName), 0, hologram.pData, Size * Size);
                var build = new ReconstructionBuildParams
                {
                    focalDistance = 1500, reconstructionMagnification = 1.0, sensorSizeXUm = 5.2968755 * Size, sensorSizeYUm = 5.2968755 * Size,
                    hologramLaserWaveLength = 0.635, lensMagnification = 20, relativeCutSize = 0.9, horizontalFlip = true, invertResult = true
                };
                reconstruct.Prepare_ASM(hologram, prepared, new FFTFilterParams { filtrationFactor = 0.4, filtrationBorderFactor = 0.005, quadrant = 1, relativeImageCenterX = 0.2509738, relativeImageCenterY = 0.2021322 }, build);
                reconstruct.Reconstruction_ASM(prepared, null, phase, build, new ReconstructionResult(),
                    new OutputMatrixSelection { outputMatrixType = OutputMatrixTypes.RECONSTRUCTIONRESULT, outputValueType = OutputValueTypes.PHASE, outputScaleType = OutputScaleTypes.LIN });
                double min = 0, max = 0;
                reconstruct.GetMaxMin(phase, ref min, ref max);
                return classifier.Predict(Image(phase.pData, IPImage.DataFormat.Float32, (float)min, (float)max), Image(hologram.pData, IPImage.DataFormat.Gray8, 0, 255));
            }
            finally
            {
                Marshal.FreeHGlobal(hologram.pData);
                Marshal.FreeHGlobal(prepared.pData);
                Marshal.FreeHGlobal(phase.pData);
            }
        }
    }
}
