/*
 * Wraps one fluorescence camera as a hardware module. Opening builds the camera through
 * M4FlsCameraFactory (emulated or real, per device info), opens it, sets the serial number and
 * stage correction, and switches the LEDs off. The LED properties drive camera GPIO pins 1 and 2.
 * For the emulated camera they also copy the LED state into its emulation flags, so snapshots pick
 * the matching image. Closing closes the camera and clears it.
 */
using System;
using System.Threading;
using System.Windows;

namespace RENRIVAN.HAL.M4
{
    public class M4FlsModule : HardwareBase, IM4FlsModule
    {
        #region Members

        private readonly M4 mM4;
        private readonly M4.M4DeviceInfo mDeviceInfo;
        private readonly M4Settings.FluorescenceSettings mSettings; // LAST KNOWN VALUES ONLY; IMMUTABLE
        /// <summary>
        /// Created in OpenHardware and cleared in CloseHardware; the LED setters reach it only
        /// after ThrowOnDetachedOrClosed.
        /// </summary>
        private M4FlsCamera mCamera; // Must be null when 'disposed'.
        private int mNumChannels;

        #endregion
        #region Properties

        public ICamera Camera { get { return mCamera; } }

        public int NumChannels { get { return mNumChannels; } }

        public bool HasMultipleChannels { get { return mNumChannels > 1; } }

        public bool Led1On { set { SetLed1On(value); } }

        public bool Led2On { set { SetLed2On(value); } }

        /// <summary>
        /// Emulation needs no camera device path, so either a path or the emulation flag is enough
        /// here.
        /// </summary>
        public bool HasDeviceInfo { get { return !String.IsNullOrEmpty(mDeviceInfo.FlsCameraDevicePath) || mDeviceInfo.IsEmulation; } }

        /// <summary>
        /// Replaced on open by InstallTransX/InstallTransY when settings exist; otherwise it stays
        /// at zero.
        /// </summary>
        public Point StageCorrection { get; set; } = new Point(0, 0); // defaults to zero correction

        #endregion

        #region Public methods

        public M4FlsModule(M4 m4, M4.M4DeviceInfo info, int numChannels)
        {
            mM4 = m4;
            mDeviceInfo = info;
            mSettings = mDeviceInfo.Settings?.Fluorescence;
            mNumChannels = numChannels;
            ModelName = "Fluorescence module" + (info.IsEmulation ? " (emul)" : ""); // to be overridden by camera name
        }

        public void NotifyCameraDeviceDisconnected(bool isForced = false)
        {
            using (mMutex.Lock())
            {
                mCamera?.NotifyDeviceDisconnected();
            }
            Detach(isForced);
        }

        /// <summary>
        /// Has no effect when the camera is the real one.
        /// </summary>
        public void SetEmulationObjectPresent(bool present)
        {
            M4EmulatedFlsCamera camera = mCamera as M4EmulatedFlsCamera;
            if(camera != null)
            {
                 camera.EmulationObjectPresent = present;
            }
        }

        #endregion

        #region HardwareBase

        protected override bool OpenHardware(CancellationToken cancel)
        {
            try
            {
                M4FlsCameraFactory flsCameraFactory = new M4FlsCameraFactory();
                mCamera = flsCameraFactory.Create(mM4, mDeviceInfo);
                if (!mCamera.Open(cancel, mEventsContext))
                    return false;
                // Cancellation after the camera opens throws, and the catch below closes the
                // camera.
                cancel.ThrowIfCancellationRequested();

                if (!mDeviceInfo.IsEmulation)
                {
                    // Real modules take the serial from the camera EEPROM; emulation always
                    // reports "1000".
                    SerialNumber = ReadModuleSerial();
                }
                else
                {
                    SerialNumber = "1000";
                }

                if (mSettings != null)
                    StageCorrection = new Point(mSettings.InstallTransX, mSettings.InstallTransY);

                // On the emulated camera SetGPIOPinHigh does nothing, so its emulation flags are
                // reset separately below.
                mCamera.SetGPIOPinHigh(1, false); // ensure LED A is off at init
                if (HasMultipleChannels)
                    mCamera.SetGPIOPinHigh(2, false); // ensure LED B is off at init

                M4EmulatedFlsCamera emulCam = mCamera as M4EmulatedFlsCamera;
                if (emulCam != null)
                {
                    emulCam.EmulationObjectPresent = false;
                    emulCam.EmulationLedAOn = false;
                    emulCam.EmulationLedBOn = false;
                    emulCam.EmulateBackground = false;
                }

                return true;
            }
            catch
            {
                // Any exception during open closes and clears the camera, and the method then
                // returns false.
                CloseHardware();
            }

            return false;
        }

        protected override void CloseHardware()
        {
            mCamera?.Close();
            mCamera = null;
        }

        #endregion

        #region Private methods

        private void SetLed1On(bool on)
        {
            using (mMutex.Lock())
            {
                ThrowOnDetachedOrClosed();
                mCamera.SetGPIOPinHigh(1, on);
                M4EmulatedFlsCamera emulCam = mCamera as M4EmulatedFlsCamera;
                if (emulCam != null)
                {
                    // Keeps the emulated snapshot in step with the LED, since GPIO calls have no
                    // effect in emulation.
                    emulCam.EmulationLedAOn = on;
                }
            }
        }

        private void SetLed2On(bool on)
        {
            // On a single-channel module the request is dropped silently, without the detached or
            // closed check.
            if (HasMultipleChannels)
            {
                using (mMutex.Lock())
                {
                    ThrowOnDetachedOrClosed();
                    mCamera.SetGPIOPinHigh(2, on);
                    M4EmulatedFlsCamera emulCam = mCamera as M4EmulatedFlsCamera;
                    if (emulCam != null)
                    {
                        emulCam.EmulationLedBOn = on;
                    }
                }
            }
        }

        private string ReadModuleSerial()
        {
            // The serial number is written to the EEPROM after the M4_ identifier
            byte[] data = mCamera.ReadEEPROM();
            if(data != null)
            {
                // Four bytes starting at index 3 are read as an Int32 in machine byte order; on
                // little-endian, bytes 0x10,0x27,0x00,0x00 give "10000".
                return BitConverter.ToInt32(data, 3).ToString();
            }

            // A null EEPROM read yields "0" instead of throwing.
            return "0";
        }

        #endregion
    }
}
