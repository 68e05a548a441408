using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;

using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Utils;

using Point = System.Windows.Point;
using Matrix = System.Drawing.Drawing2D.Matrix;

namespace RENRIVAN.HAL.M4
{
    /// <summary>
    /// Real IDS uEye fluorescence camera wrapper. Cached properties hold the values for the UI, and
    /// the Apply* methods push changes to hardware only while it is open and attached.
    /// </summary>
    public class M4FlsCamera: HardwareBase, IM4FlsCamera
    {
        #region Members

        protected readonly M4 mM4;
        protected readonly M4.M4DeviceInfo mDeviceInfo;
        protected M4CameraIDS1242LEM mHW;
        private M4Settings.FluorescenceSettings mSettings; // LAST KNOWN VALUES ONLY; IMMUTABLE
        /// <summary>
        /// The predetermined transform uses a fixed 1.59 scale and no translation. Only its
        /// rotation changes later, from Settings.InstallRotation.
        /// </summary>
        protected const float mPreAlignScaleX = 1.590F; // Pre-determined values have hardcoded assignments (they are not system variables)
        protected const float mPreAlignScaleY = 1.590F;
        protected const float mPreAlignTransX = 00.000F; // Visual width/height of camera frame: (1024*1.59 micron) x (1024*1.59 micron) = 1.6 mm x 1.6 mm.
        protected const float mPreAlignTransY = 00.000F;
        protected const float mPreAlignRot = 0F;
        protected RENRIVAN.Common.AffineTransformation mPredeterminedTransformation;  // transformation from camera to image viewer preview panel (from SE)
        private AffineTransformation mCalibrationTransformation;     // transformation from camera to ?? screen space ??

        protected float mExposureTimeMs;
        protected float mGainFactor;
        private float mLedToCaptureDelay;
        protected bool mAutoExposure;
        protected bool mAutoGain;

        #endregion Members
        #region Properties

        //<summary>Image width in pixels</summary>
        public int ImageWidth { get; protected set; }

        //<summary>Image height in pixels</summary>
        public int ImageHeight { get; protected set; }

        public float PixelSizeUm { get; protected set; }

        public PixelFormat PixelFormat { get; protected set; }

        //<summary>This is modified by the FocusMap window.</summary>
        public AffineTransformation PredeterminedTransformation
        {
            get { return mPredeterminedTransformation; }
            protected set { SetProperty(ref mPredeterminedTransformation, value); }
        }

        public M4Settings.FluorescenceSettings Settings
        {
            get { return mSettings; }
            set
            {
                SetProperty(ref mSettings, value);
                UpdateFlsImageAlignment();
            }
        }

        public AffineTransformation CalibrationTransformation
        {
            get { return mCalibrationTransformation; }
            private set
            {
                if (SetProperty(ref mCalibrationTransformation, value))
                    NotifyPropertyChanged("TotalTransformation");
            }
        }

        //<summary>Includes mPredeterminedTransformation and CalibrationTransformation.</summary>
        public Matrix TotalTransformation
        {
            get
            {
                // The matrix is composed as calibration * predetermined. Its use by TransformImage
                // makes the order matter.
                Matrix m = mPredeterminedTransformation.GetTransformationMatrix(ImageWidth, ImageHeight);
                Matrix calMatrix = CalibrationTransformation.GetTransformationMatrix(ImageWidth, ImageHeight);
                calMatrix.Multiply(m);
                return calMatrix;
            }
        }

        //<summary>In milliseconds</summary>
        public float MinimumExposureTimeMs { get; protected set; }

        //<summary>In milliseconds</summary>
        public float MaximumExposureTimeMs { get; protected set; }

        /// <summary>
        /// Filled in at open from the hardware or the emulation values. It is zero before open.
        /// </summary>
        public int RequiredBufferSizeBytes { get; protected set; } // = 1048576 == (ImageWidth * ImageHeight)

        /// <summary>In milliseconds</summary>
        public float ExposureTimeMs
        {
            get
            {
                return mExposureTimeMs;
            }
            set
            {
                // Stores the clamped value but passes the unclamped `value` to the hardware. The
                // comparison also uses the raw value, so repeatedly setting an out-of-range value
                // re-applies it every time.
                if(mExposureTimeMs != value)
                {
                    mExposureTimeMs = value;
                    mExposureTimeMs = mExposureTimeMs > MaximumExposureTimeMs ? MaximumExposureTimeMs : mExposureTimeMs; // min
                    mExposureTimeMs = mExposureTimeMs < MinimumExposureTimeMs ? MinimumExposureTimeMs : mExposureTimeMs; // max
                    // Runs after the field is set. If the hardware reports a different value back,
                    // HandleHWExposureTimeChanged overwrites the field.
                    ApplyExposureTimeMs(value);
                    NotifyPropertyChanged("ExposureTimeMs");
                }
            }
        }

        /// <summary>The gain factor (1.0 = no gain)</summary>
        public float GainFactor
        {
            get
            {
                return mGainFactor;
            }
            set
            {
                if (mGainFactor != value)
                {
                    // No clamping to MinimumGainFactor/MaximumGainFactor here, unlike
                    // ExposureTimeMs.
                    mGainFactor = value;
                    ApplyGainFactor(value);
                    NotifyPropertyChanged("GainFactor");
                }
            }
        }

        public float MinimumGainFactor { get; protected set; }

        public float MaximumGainFactor { get; protected set; }

        /// <summary>Time between the turn-on of the LED and image capture, in milliseconds</summary>
        public float LedToCaptureDelay
        {
            get { return mLedToCaptureDelay; }
            set { SetProperty(ref mLedToCaptureDelay, value); }
        }

        public bool AutoExposure
        {
            get
            {
                return mAutoExposure;
            }
            set
            {
                if(mAutoExposure != value)
                {
                    mAutoExposure = value;
                    ApplyAutoExposure(value);
                    NotifyPropertyChanged("AutoExposure");
                }
            }
        }

        public bool AutoGain
        {
            get
            {
                return mAutoGain;
            }
            set
            {
                if (mAutoGain != value)
                {
                    mAutoGain = value;
                    ApplyAutoGain(value);
                    NotifyPropertyChanged("AutoGain");
                }
            }
        }

        public bool HasDeviceInfo { get { return !String.IsNullOrEmpty(mDeviceInfo.FlsCameraDevicePath); } }

        public bool MirrorRightLeft
        {
            // mHW is null until OpenHardware succeeds and again after close, and in the emulated
            // camera it is never created.
            get { return mHW?.MirrorRightLeft ?? false; }
            set
            {
                if (mHW != null && mHW.MirrorRightLeft != value)
                {
                    mHW.MirrorRightLeft = value;
                    NotifyPropertyChanged("MirrorRightLeft");
                }
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Constructs an instance of the M4 FLS camera.  Do not call directly, use M4 class to manage your instances.
        /// </summary>
        /// <param name="m4"></param>
        /// <param name="info"></param>
        public M4FlsCamera(M4 m4, M4.M4DeviceInfo info)
        {
            mM4 = m4;
            mDeviceInfo = info; 
            mPredeterminedTransformation = new AffineTransformation(new Point(mPreAlignTransX, mPreAlignTransY), new Point(mPreAlignScaleX, mPreAlignScaleY), mPreAlignRot); 
            // Assigned through the property so UpdateFlsImageAlignment runs. The predetermined
            // transform must already exist, because that method sets its rotation.
            Settings = mDeviceInfo.Settings?.Fluorescence; // Note: Also updates image alignment
            // Assigned after Settings, so it replaces any calibration just computed from the
            // settings with an identity transform until the next UpdateFlsImageAlignment call.
            CalibrationTransformation = new AffineTransformation();   
        }

        /// <summary>Takes a snapshot and copies the frame (raw data) to the provided target buffer</summary>
        /// <param name="buffer">Target buffer for storing the raw image data</param>
        /// <param name="waitForExposure">Wait for exposure to be done copying data</param>
        /// <returns>True if the frame was retrieved. Otherwise the function returns false and an error event is posted.</returns>
        public virtual bool TakeSnapshot(IntPtr buffer, bool waitForExposure)
        {
            using (mMutex.Lock())
            {
                ThrowOnDetachedOrClosed();
                bool result = mHW.TakeSnapshot(buffer, waitForExposure);
                return result;
            }
        }

        /// <summary>Sets the given GPIO pin to high or low</summary>
        /// <param name="pin">Which GPIO pin to change</param>
        /// <param name="high">Set high or low</param>
        /// <returns>True if successful</returns>
        public virtual bool SetGPIOPinHigh(int pin, bool high)
        {
            using (mMutex.Lock())
            {
                ThrowOnDetachedOrClosed();
                bool result = mHW.SetGPIOPin(pin, high);
                return result;
            }
        }

        /// <summary>Writes data to the camera's EEPROM. Offset allows writing to arbitrary areas of the EEPROM.</summary>
        /// <param name="data">The data to write</param>
        /// <param name="offset">Offset in the EEPROM to write the data to</param>
        /// <returns>True if successful</returns>
        public virtual bool WriteEEPROM(Byte[] data, UInt32 offset = 0)
        {
            using (mMutex.Lock())
            {
                ThrowOnDetachedOrClosed();
                bool result = mHW.WriteEEPROM(data, offset);
                return result;
            }
        }

        /// <summary>Reads all 64 bytes of the camera's EEPROM</summary>
        /// <returns>Null if failed, otherwise the bytes read</returns>
        public virtual Byte[] ReadEEPROM()
        {
            using (mMutex.Lock())
            {
                ThrowOnDetachedOrClosed();
                return mHW.ReadEEPROM();
            }
        }

        public void NotifyDeviceDisconnected(bool isForced = false)
        {
            using (mMutex.Lock())
            {
                // Sent even when the camera is already closed; the null check covers the state
                // where mHW was never created.
                mHW?.NotifyDeviceDisconnected(); // Note: we send the notification to the SDK anyway, it doesn't hurt
            }
            Detach(isForced);
        }

        #endregion

        #region HardwareBase

        protected override bool OpenHardware(CancellationToken cancel)
        {
            if(Settings == null)
            {
                Console.WriteLine("M4FlsCamera: Settings missing, cannot open.");
                mM4.PostEvent(M4EventCodes.FluorescenceSettingsMissing);
                return false;
            }
            if(!HasDeviceInfo)
            {
                Console.WriteLine("M4FlsCamera: Missing device, cannot open.");
                mM4.PostEvent(M4EventCodes.FlsCameraDeviceNotFound);
                return false;
            }

            // The order matters here: the pixel clock is set before Open, and the frame rate and
            // other settings after Open succeeds.
            mHW = new M4CameraIDS1242LEM(mDeviceInfo.FlsCameraDevicePath, 1.0f, 1000.0f, true); // Note: 'swapXY' may need to be variable
            mHW.PixelClock = 10; // MHz (new)
            if (!mHW.Open())
            {
                // Releases the partly created mHW so a later open starts from null.
                CloseHardware();
                mM4.PostEvent(M4EventCodes.FlsCameraConnectFailed);
                return false;
            }

            mHW.FrameRate = 1.0;  // fixed
            mHW.AutoExposure = false;

            ModelName = mHW.ModelName;
            SerialNumber = mHW.SerialNumber;
            ImageWidth = mHW.ImageWidth;
            ImageHeight = mHW.ImageHeight;
            PixelSizeUm = mHW.PixelSizeUm;
            PixelFormat = mHW.PixelFormat;

            RequiredBufferSizeBytes = mHW.RequiredBufferSizeBytes;
            MinimumExposureTimeMs = mHW.MinimumExposureTimeMs;
            MaximumExposureTimeMs = mHW.MaximumExposureTimeMs;
            MinimumGainFactor = mHW.MinimumGainFactor;
            MaximumGainFactor = mHW.MaximumGainFactor;

            // The events are hooked before the initial values are pushed, so the change handlers
            // see the hardware's reported exposure and gain.
            mHW.SetGPIOConfig(1, true);
            mHW.ExposureTimeChanged += HandleHWExposureTimeChanged;
            mHW.GainFactorChanged += HandleHWGainFactorChanged;
            mHW.CommunicationFailed += HandleHWCommunicationFailed;

            // These write mHW directly, bypassing the wrapper setters. The cached fields are
            // updated only through the change handlers, and only while auto mode is off.
            mHW.ExposureTimeMs = 50.0f;  // Initial default ExposureTimeMs (pushing at instanciation ). Additionally, note that this is way above the required 30.0 for 100% accuracy;  
            mHW.AutoExposure = false;
            mHW.GainFactor = 1.0f;     // Initial default GainFactor (pushing at instanciation).
            mHW.AutoGain = false;

            // Predetermined and calibration transformations
            UpdateFlsImageAlignment();

            return true;
        }

        protected override void CloseHardware()
        {
            if (mHW != null)
            {
                // GainFactorChanged is not unsubscribed here.
                mHW.CommunicationFailed -= HandleHWCommunicationFailed;
                mHW.ExposureTimeChanged -= HandleHWExposureTimeChanged;
                mHW.Close();
                mHW = null;
            }
        }

        #endregion

        /// <summary>
        /// Sets the predetermined rotation, useful to extend HAL functionality with a visual alignment tool
        /// </summary>
        /// <param name="rotation"></param>
        public void SetPredeterminedRotation(double rotation)
        {
            // This mutates the shared transform object in place, so it raises no
            // PredeterminedTransformation or TotalTransformation change notification.
            PredeterminedTransformation.Rotation = (Single)rotation;
        }
        
        /// <summary>
        /// Loads the FLS image alignment from our registry (or defaults if not found).
        /// </summary>
        protected void UpdateFlsImageAlignment()
        {
            if (Settings != null)
            {
                // A new CalibrationTransformation instance is always assigned, which notifies
                // TotalTransformation.
                CalibrationTransformation = new AffineTransformation(new Point(Settings.TransX, Settings.TransY),
                                                                     new Point(Settings.ScaleX, Settings.ScaleY),
                                                                    -Settings.Rotation);    // Important: Registry has positive rotation as CCW (opposite from original matlab code @ FLS EEPROM)

                SetPredeterminedRotation(Settings.InstallRotation);
            }
        }

        /// <summary>Apply the spcified exposure time to the physical hardware.</summary>
        protected virtual void ApplyExposureTimeMs(float timeMs)
        {
            using (mMutex.Lock())
            {
                if (IsOpenAndNotDetached())
                {
                    mHW.ExposureTimeMs = timeMs;
                }
            }
        }

        /// <summary>Set Auto Exposure Mode on/off if supported</summary>
        protected virtual void ApplyAutoExposure(bool auto)
        {
            using (mMutex.Lock())
            {
                if (IsOpenAndNotDetached())
                {
                    mHW.AutoExposure = auto;
                }
            }
        }

        /// <summary>Apply the specified gain factor to the physical hardware</summary>
        /// <param name="factor">Gain factor</param>
        protected virtual void ApplyGainFactor(float factor)
        {
            using (mMutex.Lock())
            {
                if (IsOpenAndNotDetached())
                {
                    mHW.GainFactor = factor;
                }
            }
        }

        /// <summary>Ask the hardware to go in auto gain mode or not</summary>
        /// <param name="autoGain">True for auto</param>
        protected virtual void ApplyAutoGain(bool autoGain)
        {
            using (mMutex.Lock())
            {
                if (IsOpenAndNotDetached())
                {
                    mHW.AutoGain = autoGain;
                }
            }
        }

        private void HandleHWExposureTimeChanged(float timeMs)
        {
            // In auto mode the hardware's values are ignored, so the cached exposure stays at its
            // last manual value.
            if(!AutoExposure)
            {
                mExposureTimeMs = timeMs;
                NotifyPropertyChanged("ExposureTimeMs");
            }
        }

        private void HandleHWGainFactorChanged(float factor)
        {
            if (!AutoGain)
            {
                mGainFactor = factor;
                NotifyPropertyChanged("GainFactor");
            }
        }

        private void HandleHWCommunicationFailed()
        {
            mM4.PostEvent(M4EventCodes.FlsCameraCommunicationFailed);
        }

        /// <summary>
        /// Performs the given transformation on the given unmanaged byte array of 8bpp image data.
        /// </summary>
        public void TransformImage(IntPtr data, int rowStridePixels, int width, int height, Matrix transformation)
        {
            //  [a c e]     [x]
            //  [b d f]     [y]
            //  [0 0 1] (*) [1]
            GraphicsTools.Transform8BitMatrix(data, rowStridePixels, width, height,
                (float)transformation.Elements[0],
                (float)transformation.Elements[2],
                (float)transformation.OffsetX,
                (float)transformation.Elements[1],
                (float)transformation.Elements[3],
                (float)transformation.OffsetY);
        }
    }
}
