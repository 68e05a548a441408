namespace RENRIVAN.Capture.Feed
{
    using System;
    using System.Drawing.Drawing2D;
    using RENRIVAN.Common;
    using RENRIVAN.HAL.M4;

    /// <summary>
    /// Abstract base for a fluorescence channel that switches two LEDs on the FLS module and grabs
    /// single camera frames into unmanaged memory.
    /// </summary>
    public abstract class FluorescenceImagingChannel : NotifyPropertyBase
    {
        public enum CaptureStatus
        {
            OK    = 0,
            FAILED
        }

        private IM4FlsModule mFLSModule;

        private bool mLed1On = false;

        private bool mLed2On = false;

        private double mDefaultStageCorrectionX = -0.24; // horizontal (x axis)

        private double mDefaultStageCorrectionY = -0.24; // vertical (y axis)


        protected FluorescenceImagingChannel(IM4FlsModule flsModule)
        {
            mFLSModule = flsModule;
            // Set boolean values false to trigger that the LEDs are turn off.
            mFLSModule.Led1On = false;
            mFLSModule.Led2On = false;
            Status = CaptureStatus.OK;
        }

        public M4FlsCamera Camera
        {
            get
            {
                return mFLSModule.Camera as M4FlsCamera;
            }
        }

        /// <summary>
        /// Unlike Camera, this uses a direct cast, so it throws InvalidCastException rather than
        /// returning null when the camera is not an M4FlsCamera.
        /// </summary>
        public Matrix Alignment
        {
            get
            {
                return ((M4FlsCamera)mFLSModule.Camera).TotalTransformation;
            }
        }

        public CaptureStatus Status { get; private set; }

        public bool Led1On
        {
            get => mLed1On;
            set
            {
                // The module is written only when the cached flag changes. The constructor forces
                // both LEDs off so the cached false matches the hardware; otherwise switching off
                // an LED that is already lit would be skipped.
                if (SetProperty(ref mLed1On, value))
                {
                    mFLSModule.Led1On = value;
                }
            }
        }

        public bool AutoLedOn { get; set; }

        public bool Led2On
        {
            get => mLed2On;
            set
            {
                if (SetProperty(ref mLed2On, value))
                {
                    mFLSModule.Led2On = value;
                }
            }
        }

        public ImageData GetCameraImage()
        {
            return GetCameraImageInternal(IntPtr.Zero, 0);
        }

        public ImageData GetCameraImage(IntPtr buffer, int bufferSize)
        {
            return GetCameraImageInternal(buffer, bufferSize);
        }

        public int GetCameraBufferSize()
        {
            return Camera.RequiredBufferSizeBytes;
        }

        /// <summary>
        /// Per axis, the fixed -0.24 default is added to the module's correction. For example, a
        /// module correction of (0.1, 0) gives (-0.14, -0.24).
        /// </summary>
        public System.Windows.Point FlsStageDiff =>
           new System.Windows.Point(mDefaultStageCorrectionX + mFLSModule.StageCorrection.X,
                             mDefaultStageCorrectionY + mFLSModule.StageCorrection.Y);

        /// <summary>
        /// Calculates the offset in um for aperture based calibration
        /// equation is derived from experiments with software autofocus
        /// </summary>
        /// <param name="swFocus">focus result</param>
        /// <param name="calibratedSwFocus">calibrated focus result</param>
        /// <returns></returns>
        public static double GetOffsetFromSoftwareFocus(double swFocus, double calibratedSwFocus)
        {
            // Zero in either input counts as "no focus result", so the offset is 0. For example,
            // 120 and 100 give 0.4752 * 20 = 9.504 um.
            if (swFocus == 0 || calibratedSwFocus == 0) return 0.0;
            return 0.4752 * (swFocus - calibratedSwFocus);
        }

        /// <summary>
        /// Calculates the offset in um for aperture based calibration
        /// equation is derived from experiments with software autofocus
        /// applies to newer systems with higher pixel resolution
        /// and smaller pixel pitch
        /// </summary>
        /// <param name="swFocus">focus result</param>
        /// <returns></returns>
        public static double GetScaleAdjustedOffsetFromSWFocus(double swFocus)
        {
            // Linear in swFocus, and never zero at zero: 0 gives 0.1, and 100 gives 0.04 + 0.1 =
            // 0.14.
            var slope = 0.0004;
            var offset = 0.1;
            return slope * swFocus + offset;
        }

        protected void PerformDispose()
        {
        }

        /// <summary>
        /// With no caller buffer, this allocates RequiredBufferSizeBytes and hands ImageData a
        /// callback that frees it, so the memory lives as long as the image. With a caller buffer,
        /// the callback stays null and the caller keeps ownership. A caller buffer smaller than
        /// required fails without taking a snapshot.
        /// </summary>
        private ImageData GetCameraImageInternal(IntPtr buffer, int bufferSize)
        {
            Action callback = null;

            // Camera size
            int width = Camera.ImageWidth;
            int height = Camera.ImageHeight;
            int size = Camera.RequiredBufferSizeBytes;

            if (buffer == IntPtr.Zero)
            {
                // Allocate unmanaged memory
                bufferSize = size;
                buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(bufferSize);
                callback = delegate ()
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                };
            }

            // Call high speed camera frame grab and return result
            if (bufferSize >= size && Camera.TakeSnapshot(buffer, false))
            {
                Status = CaptureStatus.OK;

                return new ImageData(width, height,
                                     buffer, width,
                                     Camera.PixelFormat,
                                     callback);
            }
            else
            {
                Console.WriteLine("FluorescenceImagingChannel: No Image data from camera");
                Status = CaptureStatus.FAILED;

                // Free unmanaged memory
                callback?.Invoke();

                return null;
            }
        }
    }
}
