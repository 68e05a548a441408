// Stand-in for the IDS uEye camera of RENRIVANCameraAccess (the wrapper over the IDS uEye SDK). A device
// can't be had here: this is a plain 1280 x 1024 8-bit camera whose snapshots are speckle-like noise frames.
// With auto exposure on, the exposure time settles at the time that exposes its scene to mid-grey.
using System;
using System.Runtime.InteropServices;

namespace RENRIVANCameraAccess
{
    public class IDSuEye : Camera
    {
        /// <summary>
        /// The exposure time, in milliseconds, that exposes the stand-in's scene to mid-grey.
        /// </summary>
        private const double SceneExposureTime = 5;

        private Random mRandom;
        private byte[] mFrame;

        public override bool Initialize(object parameters)
        {
            width = 1280;
            height = 1024;
            mRandom = new Random();
            mFrame = new byte[width * height];
            return true;
        }

        public override void Close()
        {
            mFrame = null;
        }

        /// <summary>
        /// Copies a new frame of width x height bytes to buffer. Returns 1 on success and 0 when the
        /// camera is not open.
        /// </summary>
        public int TakeSnapshot(IntPtr buffer, bool waitForExposure)
        {
            if (mFrame == null)
                return 0;
            if (mAutoExposure && mExposureTime != SceneExposureTime)
                SetExposureTime(SceneExposureTime);
            mRandom.NextBytes(mFrame);
            Marshal.Copy(mFrame, 0, buffer, mFrame.Length);
            return 1;
        }
    }
}
