// Stand-in for the camera base class of RENRIVANCameraAccess, the camera access wrapper over the IDS uEye
// camera SDK. A device can't be had here: the settings are kept as set, and exposure changes are reported
// through exposureTimeChanged as the wrapper reports them.
using System;

namespace RENRIVANCameraAccess
{
    /// <summary>
    /// A camera with its settings and image size.
    /// </summary>
    public abstract class Camera
    {
        /// <summary>
        /// Raised with the exposure time in milliseconds whenever it changes.
        /// </summary>
        public event Action<float> exposureTimeChanged;

        public int width { get; protected set; }
        public int height { get; protected set; }

        protected bool mFlipHorizontal;
        protected bool mFlipVertical;
        protected bool mAutoExposure;
        protected double mExposureTime;
        protected int mGain;

        /// <summary>
        /// Opens the camera; false when there is none.
        /// </summary>
        public abstract bool Initialize(object parameters);

        public abstract void Close();

        public void SetFlip(bool horizontal, bool vertical)
        {
            mFlipHorizontal = horizontal;
            mFlipVertical = vertical;
        }

        public void SetAutoExposureTime(bool enable)
        {
            mAutoExposure = enable;
        }

        public void SetExposureTime(double milliseconds)
        {
            mExposureTime = milliseconds;
            exposureTimeChanged?.Invoke((float)milliseconds);
        }

        public void SetGain(int gain)
        {
            mGain = gain;
        }
    }
}
