/*
 * Checks the data files that the build copies beside the test assembly: the emulator's settings
 * and images under Emulator\Settings, and the image quality model under ML. The settings test
 * loads them into an M4Settings through M4SettingsFiles. The model test reconstructs each emulator
 * hologram through ReconstructionTests.ReconstructM4, wraps the phase and the raw hologram as
 * IPInputImage views over unmanaged memory, and passes both to ImageQualityClassifier.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using RENRIVAN.HAL.M4;
using RENRIVAN.ImageApplications.ImageQuality;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageReconstruct;
using RENRIVAN.Tests.Reconstruction;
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
        /// <summary>
        /// CodeBase is a file URI; LocalPath turns it into a path, and its directory holds the
        /// copied files.
        /// </summary>
        private static readonly string Installation = Path.GetDirectoryName(new Uri(typeof(InstallationFilesTests).Assembly.CodeBase).LocalPath);
        private static readonly string EmulatorSettings = Path.Combine(Installation, "Emulator", "Settings");

        // The 8-bit pixels of a shipped emulator image, as the emulated cameras copy them.
        internal static byte[] Pixels(string name)
        {
            using (var bitmap = new Bitmap(Path.Combine(EmulatorSettings, "NG", name)))
            {
                // This is the size check the emulator images must pass; any other size fails here.
                Assert.Equal(new Size(Size, Size), bitmap.Size);
                // LockBits converts to 32-bit ARGB whatever the file's format, so each row is
                // exactly 4096 bytes and one copy takes the whole image.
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
            // The image only points at the data; the caller allocates and frees it.
            return new IPInputImage(Size, Size, format, data, Size) { Min = min, Max = max };
        }

        [Fact]
        public void EmulatorFiles_SettingsLoadThroughM4SettingsFiles_AndImagesHaveTheCameraSize()
        {
            // Each field gets a value unlike the files' values, so the asserts below pass only if
            // loading overwrote it.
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
            // Called for its size assertion only; the pixels are dropped.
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

        // Reconstructs the emulator's hologram by the M4's Fresnel path and classifies the phase
        // image with the hologram.
        private static bool Predict(ImageQualityClassifier classifier, string hologramName)
        {
            Matrix phase = ReconstructionTests.ReconstructM4(hologramName, new ReconstructionResult());
            IntPtr hologram = Marshal.AllocHGlobal(Size * Size);
            try
            {
                Marshal.Copy(Pixels(hologramName), 0, hologram, Size * Size);
                double min = 0, max = 0;
                // The measured phase range becomes the float image's Min and Max, while the 8-bit
                // hologram gets its full 0-255 range.
                new Reconstruct().GetMaxMin(phase, ref min, ref max);
                return classifier.Predict(Image(phase.pData, IPImage.DataFormat.Float32, (float)min, (float)max), Image(hologram, IPImage.DataFormat.Gray8, 0, 255));
            }
            finally
            {
                Marshal.FreeHGlobal(hologram);
                // The phase matrix's data is unmanaged memory, freed here along with the hologram
                // buffer.
                Marshal.FreeHGlobal(phase.pData);
            }
        }
    }
}
