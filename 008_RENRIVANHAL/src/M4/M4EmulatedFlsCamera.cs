using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using RENRIVAN.Common;
using RENRIVAN.HAL.M4;
using RENRIVAN.ImageProcessing.Utils;

namespace RENRIVAN.HAL.M4
{
    /// <summary>
    /// Emulated M4 FLS camera used for UI testing.
    /// </summary>
    public class M4EmulatedFlsCamera : M4FlsCamera
    {
        // Loaded emulation images
        private byte[] mEmulationBlankImage;
        /// <summary>
        /// Channel images are read once at open and reused for every snapshot; noise is applied to
        /// a copy, so these arrays never change after loading.
        /// </summary>
        private byte[] mEmulationChannelAObjectImage;
        private byte[] mEmulationChannelBObjectImage;
        /// <summary>
        /// Re-entrancy guard for PostprocessEmulatorImage: a nested call returns without touching
        /// the buffer.
        /// </summary>
        bool mIsPostProcessingImage;
        bool mAddTemporalNoise;

        /// <summary>
        /// In the emulation, true if we're emulating an object present on the stage.
        /// </summary>
        public bool EmulationObjectPresent { get; set; }

        /// <summary>
        /// In the emulation, true if we're emulating LED A turned on.
        /// </summary>
        public bool EmulationLedAOn { get; set; }

        /// <summary>
        /// In the emulation, true if we're emulating LED B turned on.
        /// </summary>
        public bool EmulationLedBOn { get; set; }

        /// <summary>
        /// In the emulation, true if we're emulating non-zero signal background.
        /// </summary>
        public bool EmulateBackground { get; set; }

        /// <summary>
        /// Whether to apply temporal noise (Dark noise, Dark signal non-uniformity and Temporal dark noise).
        /// </summary>
        public bool IncludeEmulatorTemporalNoise
        {
            get { return mAddTemporalNoise; }
            set { SetProperty(ref mAddTemporalNoise, value); }
        }

        /// <summary>
        /// The distance from the optimal focus to push the camera when FLS is on (but without offset application).
        /// </summary>
        public double OffsetFromOptimalFocus { get; set; }

        /// <summary>
        /// Constructs an instance of the emulated M4 FLS camera.  Do not call directly, use M4 class to manage your instances.
        /// </summary>
        /// <param name="m4"></param>
        /// <param name="info"></param>
        public M4EmulatedFlsCamera(M4 m4, M4.M4DeviceInfo info) : base(m4, info)
        {
            IncludeEmulatorTemporalNoise = false;
            mIsPostProcessingImage = false;
        }

        /// <summary>
        /// Picks the source image by priority: LED A with object, then LED B with object, then
        /// background, otherwise the channel A image. All four paths sleep for the exposure time,
        /// so capture timing matches the real camera.
        /// </summary>
        public override bool TakeSnapshot(IntPtr buffer, bool waitForExposure)
        {
            using (mMutex.Lock())
            {
                ThrowOnDetachedOrClosed();

                if (EmulationLedAOn && EmulationObjectPresent)
                {
                    // Simulate an exposure
                    Thread.Sleep((int)ExposureTimeMs);

                    // Copies the data to the buffer (also adds noise if required)
                    CopyToBuffer(mEmulationChannelAObjectImage, buffer, IncludeEmulatorTemporalNoise);
                }
                else if (EmulationLedBOn && EmulationObjectPresent)
                {
                    // Simulate an exposure
                    Thread.Sleep((int)ExposureTimeMs);

                    // Copies the data to the buffer (also adds noise if required)
                    CopyToBuffer(mEmulationChannelBObjectImage, buffer, IncludeEmulatorTemporalNoise);
                }
                else if (EmulateBackground)
                {
                    // Simulate an exposure
                    Thread.Sleep((int)ExposureTimeMs);

                    // Copies the data to the buffer (also adds noise if required)
                    CopyToBuffer(mEmulationBlankImage, buffer, IncludeEmulatorTemporalNoise);
                }
                else
                {
                    // Simulate an exposure
                    Thread.Sleep((int)ExposureTimeMs);

                    // Copies the data to the buffer (also adds noise if required)
                    CopyToBuffer(mEmulationChannelAObjectImage, buffer, IncludeEmulatorTemporalNoise);
                }

                // Post process image with simulated camera effects
                PostprocessEmulatorImage(buffer);

                return true;
            }
        }

        /// <summary>
        /// No GPIO in emulation.
        /// </summary>
        /// <param name="pin"></param>
        /// <param name="high"></param>
        /// <returns></returns>
        public override bool SetGPIOPinHigh(int pin, bool high)
        {
            return false;
        }

        /// <summary>
        /// No EEPROM in emulation.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public override bool WriteEEPROM(byte[] data, uint offset = 0)
        {
            // Reports success without storing anything, so callers that write the EEPROM keep
            // working in emulation.
            return true; // Success
        }

        /// <summary>
        /// No EEPROM in emulation.
        /// </summary>
        /// <returns></returns>
        public override byte[] ReadEEPROM()
        {
            // Null is the "read failed" value; M4FlsModule.ReadModuleSerial maps it to "0", and it
            // only reads the EEPROM on real hardware.
            return null;
        }

        /// <summary>
        /// Same settings check as the base class, but no device path is needed, because the images
        /// come from the storage directory.
        /// </summary>
        protected override bool OpenHardware(CancellationToken cancel)
        {
            if (Settings == null)
            {
                Console.WriteLine("M4FlsCamera: Settings missing, cannot open.");
                mM4.PostEvent(M4EventCodes.FluorescenceSettingsMissing);
                return false;
            }

            return OpenEmulation();
        }

        /// <summary>
        /// Left empty on purpose: the requested exposure time is stored by the base setter and only
        /// used by TakeSnapshot and the post-processing.
        /// </summary>
        protected override void ApplyExposureTimeMs(float timeMs)
        {
            
        }

        protected override void ApplyAutoExposure(bool auto)
        {
            using (mMutex.Lock())
            {
                if (IsOpenAndNotDetached())
                {
                    if (auto)
                    {
                        // Auto exposure is emulated by forcing 3 ms. The field is written
                        // directly, so the base setter's clamping and apply call are skipped.
                        mExposureTimeMs = 3;
                        NotifyPropertyChanged("ExposureTimeMs", true);
                    }
                    // Note that turning ***off*** auto gain is not supported on this camera model
                }
            }
        }

        protected override void ApplyGainFactor(float factor)
        {

        }

        protected override void ApplyAutoGain(bool autoGain)
        {
            
        }

        /// <summary>
        /// Fails unless all three images load; the size, exposure and gain limits are set only
        /// after that, so a failed open leaves them untouched.
        /// </summary>
        private bool OpenEmulation()
        {
            // Loads the PNG images
            string path = Path.Combine(mDeviceInfo.StorageDirectory, "NG");
            if (LoadEmulationImages(path))
            {
                ModelName = "uEye FLS";
                SerialNumber = "1000";

                ImageWidth = 1024;
                ImageHeight = 1024;
                PixelSizeUm = 5.2968755f;
                PixelFormat = PixelFormats.Gray8;

                // Gray8 uses one byte per pixel: 1024 * 1024 = 1048576 bytes. The PNGs must have
                // at least these dimensions, or the copy reads past the source array.
                RequiredBufferSizeBytes = ImageWidth * ImageHeight; // 1 bytes per pixel

                MinimumExposureTimeMs = 1.0f;
                MaximumExposureTimeMs = 2000.0f;
                mExposureTimeMs = 30.0f;

                MinimumGainFactor = 1.0f;
                MaximumGainFactor = 4.0f;
                mGainFactor = 1.0f;

                // Written to the fields directly, so no Apply* call or change notification fires
                // during open.
                mAutoExposure = false; // Default to manual exposure
                mAutoGain = true; // Default to auto gain control

                // Update the transformation
                UpdateFlsImageAlignment();

                return true;
            }
 
            return false;
        }

        /// <summary>
        /// Scales pixel brightness as if the real exposure and gain were applied, relative to a 30
        /// ms, 1.0x baseline.
        /// </summary>
        private void PostprocessEmulatorImage(IntPtr buffer)
        {
            if (mIsPostProcessingImage) { return; }
            mIsPostProcessingImage = true;

            // Update the image as if we really had a camera with the given exposure and gain
            if (ExposureTimeMs != 30.0f)
            {
                double exposureSpan = 30;
                // The brightness factor changes by only 30% of the relative exposure change.
                // Example: 60 ms gives 1 - 0.3 * (1 - 2) = 1.3, and 10 ms gives 0.8.
                double exposureRatio = 1.0 - 0.3 * (1.0 - (ExposureTimeMs / exposureSpan));
                ImageProcessingUtils.AmplifyImage(buffer, ImageWidth, ImageWidth, ImageHeight, exposureRatio);
            }
            if (GainFactor != 1.0f)
            {
                double gainSpan = 1.0;
                // Gain counts 70% toward brightness. Example: gain 4.0 gives 1 - 0.7 * (1 - 4) =
                // 3.1.
                double gainRatio = 1.0 - 0.7 * (1.0 - (GainFactor / gainSpan));
                ImageProcessingUtils.AmplifyImage(buffer, ImageWidth, ImageWidth, ImageHeight, gainRatio);
            }

            // Out of focus is simulated with a blur
            if (OffsetFromOptimalFocus != 0.0)
            {
                // 140 is a nice number for total quality loss 
                ImageProcessingUtils.SmoothImage(buffer, ImageWidth, ImageWidth, ImageHeight, 140 * Math.Abs(OffsetFromOptimalFocus));
            }

            // Not reset if an amplify or smooth call throws, so every later snapshot would then
            // skip post-processing.
            mIsPostProcessingImage = false;
        }

        /// <summary>
        /// Loads the images used by the camera emulation from the given files.
        /// </summary>
        /// <param name="path"></param>
        /// <returns>true if success</returns>
        private bool LoadEmulationImages(string path)
        {
            mEmulationBlankImage           = LoadImageFromFile(Path.Combine(path, "fls_blank.png"));
            mEmulationChannelAObjectImage  = LoadImageFromFile(Path.Combine(path, "fls_A.png"));
            mEmulationChannelBObjectImage = LoadImageFromFile(Path.Combine(path, "fls_B.png"));

            return (mEmulationBlankImage != null) && (mEmulationChannelAObjectImage != null) && (mEmulationChannelBObjectImage != null);
        }
        
        /// <summary>
        /// Loads data from the given bitmap (PNG supported) and converts it to our format - 8 bits per pixel grayscale
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private byte[] LoadImageFromFile(string path)
        {
            byte[] data = null;
            try {
                // Supported image formats like PNG are loaded through the WIC (Windows Imaging Component) decoders 
                PixelFormat desiredFormat = PixelFormats.Gray8;
                var src = new System.Windows.Media.Imaging.FormatConvertedBitmap(new System.Windows.Media.Imaging.BitmapImage(new Uri(path)), desiredFormat, null, 0);
                // The size is pixel width * height * 1 byte for Gray8, so the stride passed to
                // CopyPixels is the pixel width.
                data = new byte[src.PixelWidth * src.PixelHeight * desiredFormat.BitsPerPixel / 8];
                src.CopyPixels(data, src.PixelWidth * desiredFormat.BitsPerPixel / 8, 0);
            }
            catch (Exception e)
            {
                Console.WriteLine("M4FlsCamera: Failed to load image from file: " + e.Message);
                // Any decode or file error leaves a null entry, which makes LoadEmulationImages
                // report failure.
                data = null;
            }

            return data;
        }

        /// <summary>
        /// Copies the whole source array. The caller's buffer must hold at least source.Length
        /// bytes, and nothing here checks that.
        /// </summary>
        private void CopyToBuffer(byte[] source, IntPtr buffer, bool addNoise = false)
        {
            if (addNoise)
                Marshal.Copy(AddNoise(source), 0, buffer, source.Length);
            else
                Marshal.Copy(source, 0, buffer, source.Length);
        }

        /// <summary>
        /// Add a bunch of speckles around in bad locations.
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        private byte[] AddNoise(byte[] original)
        {
            // Copy it
            byte[] withNoise = original.ToArray();

            // Generate some random numbers
            Random rn = new Random();
            // The row width is fixed at 1024 to match the emulated ImageWidth, independent of the
            // loaded image.
            int width = 1024; // bpp: 1

            // Add one speckle for every 5000 disrupted pixels
            for (int i = 0; i < withNoise.Length/5000; i++)
            {
                // Just some random place
                int disruptedIndex = rn.Next(width + 1, withNoise.Length - width - 1);

                // The speckle brightness (1-127) limits the noise to 75% intensity - results should still be valid
                byte brightness = (byte)rn.Next(0, 127);

                // Speckles are a crude 3x3 square - they still look more natural than a single pixel and are low effort - overruns don't matter
                withNoise[disruptedIndex - width - 1] += brightness;
                // Byte addition wraps silently in an unchecked context, so a bright pixel plus the
                // speckle can become dark.
                withNoise[disruptedIndex - width] += brightness;
                withNoise[disruptedIndex - width + 1] += brightness;
                withNoise[disruptedIndex - 1] += brightness;
                withNoise[disruptedIndex] += brightness;
                withNoise[disruptedIndex + 1] += brightness;
                withNoise[disruptedIndex + width - 1] += brightness;
                withNoise[disruptedIndex + width] += brightness;
                withNoise[disruptedIndex + width + 1] += brightness;
            }

            return withNoise;
        }
    }
}
