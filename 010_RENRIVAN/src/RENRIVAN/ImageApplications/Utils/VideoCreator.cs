/*
 * Holds the encoding options and writer state for producing a video file, with defaults set in the
 * constructor and each option exposed as a plain property. Disposal and the finalizer both call
 * ReleaseResources.
 */
using System;
using RENRIVAN.ImageProcessing;
using RENRIVAN.Common;

namespace RENRIVAN.ImageApplications.Utils
{
    public partial class VideoCreator : IDisposable
    {
        /// <summary>
        /// H264_MPEG4_AVC and MPEG4 are aliases of H264 (0), and WMV9 is an alias of WMV (1); AVI
        /// is 2. An integer value read back cannot tell an alias from its target.
        /// </summary>
        public enum Formats
        {
            H264 = 0,
            WMV,
            AVI,
            H264_MPEG4_AVC = H264,
            MPEG4 = H264,
            WMV9 = WMV
        };


        /// <summary>
        /// QualityBasedVBR shares value 1 with Quality, and Cbr shares value 2 with CBR.
        /// </summary>
        public enum RateControlModes
        {
            UnconstrainedVBR = 0,     
            Quality,
            CBR,
            QualityBasedVBR = Quality,
            Cbr = CBR
        };

        Formats format;
        public Formats Format
        {
            // NOLINTNEXTLINE
            get { return format; }
            // NOLINTNEXTLINE
            set
            {
                format = value;
            }
        }

        /// <summary>
        /// The frame rate is the fraction FpsNum/FpsDenom; 30000/1001 gives about 29.97 frames per
        /// second, and the defaults 15/1 give 15.
        /// </summary>
        int mFpsNum;
        public int FpsNum
        {
            // NOLINTNEXTLINE
            get { return mFpsNum; }
            // NOLINTNEXTLINE
            set
            {
                mFpsNum = value;
            }
        }

        int mFpsDenom;
        public int FpsDenom
        {
            // NOLINTNEXTLINE
            get { return mFpsDenom; }
            // NOLINTNEXTLINE
            set
            {
                mFpsDenom = value;
            }
        }

        RateControlModes mRCmode;
        public RateControlModes RateControlMode
        {
            // NOLINTNEXTLINE
            get { return mRCmode; }
            // NOLINTNEXTLINE
            set
            {
                mRCmode = value;
            }
        }

        /// <summary>
        /// Defaults to 16000. The constructor also defaults the mode to Quality with a quality of
        /// 75.
        /// </summary>
        int mDataRate;
        public int DataRateKbps
        {
            // NOLINTNEXTLINE
            get { return mDataRate; }
            // NOLINTNEXTLINE
            set
            {
                mDataRate = value;
            }
        }

        int mQuality;
        public int Quality
        {
            // NOLINTNEXTLINE
            get { return mQuality; }
            // NOLINTNEXTLINE
            set
            {
                mQuality = value;
            }
        }


        string mDestFilePath;
        uint mWidth;
        uint mHeight;
        uint mFrameIndex;
        UInt64 mFrameDurationUs;
        unsafe IMFSinkWriter* mSinkWriter;
        uint mStreamIndex;
        unsafe EncoderFactory* mEncoderFactory;
        bool mIsConfigured;
        bool mMFIsStarted;


        // NOLINTNEXTLINE
        public unsafe VideoCreator(string filePath)
        {
            mDestFilePath = filePath;
            mWidth = 0;
            mHeight = 0;

            mFrameIndex = 0;
            mFrameDurationUs = 0;

            mSinkWriter = null;
            // The writer and encoder factory start as null pointers and the stream index as
            // uint.MaxValue, with both the configured and started flags false.
            mStreamIndex = uint.MaxValue;

            mEncoderFactory = null;

            mIsConfigured = false;
            mMFIsStarted = false;

            // defaults
            format = Formats.H264;
            mFpsNum = 15;
            mFpsDenom = 1;
            mRCmode = RateControlModes.Quality;
            mQuality = 75;
            mDataRate = 16000;
        }

        protected virtual void Dispose(bool disposing)
        {
            // Both branches call ReleaseResources; only the disposing branch also suppresses
            // finalization, which Dispose() then repeats.
            if (disposing)
            {
                GC.SuppressFinalize(this); // to prevent finalizator to run twice (once manually, once by GC)
                ReleaseResources();
            }
            else
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        ~VideoCreator()
        {
            Dispose(false);
        }
    }
}
