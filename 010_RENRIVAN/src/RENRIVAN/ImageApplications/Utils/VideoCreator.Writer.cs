using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.ImageApplications.Utils
{
    // Writing the frames through the Media Foundation sink writer.
    public partial class VideoCreator
    {
        /// <summary>
        /// Adds a frame (any pixel format; it is converted to Bgra32). The first frame sets the
        /// video's size and starts the writer; later frames must have the same size.
        /// </summary>
        public unsafe void AddFrame(BitmapSource frame)
        {
            if (frame == null)
                throw new ArgumentNullException(nameof(frame));
            if (!mIsConfigured)
                Configure((uint)frame.PixelWidth, (uint)frame.PixelHeight);
            if (frame.PixelWidth != mWidth || frame.PixelHeight != mHeight)
                throw new ArgumentException("All frames must have the size of the first frame (" + mWidth + " x " + mHeight + ")");
            if (frame.Format != PixelFormats.Bgra32)
                frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

            int stride = (int)mWidth * 4;
            byte[] pixels = new byte[stride * mHeight];
            frame.CopyPixels(pixels, stride, 0);
            fixed (byte* p = pixels)
                Check(MF.WriteSample(mSinkWriter, mStreamIndex, p, (uint)pixels.Length, mFrameIndex * mFrameDurationUs * 10, mFrameDurationUs * 10));
            mFrameIndex++;
        }

        /// <summary>
        /// Completes the video file and releases the writer. Without frames there is nothing to
        /// complete.
        /// </summary>
        public unsafe void Finish()
        {
            if (mIsConfigured)
                Check(MF.Finalize(mSinkWriter));
            ReleaseResources();
        }

        private unsafe void Configure(uint width, uint height)
        {
            if (mFpsNum <= 0 || mFpsDenom <= 0)
                throw new InvalidOperationException("The frame rate must be positive");
            mWidth = width;
            mHeight = height;
            mFrameDurationUs = (ulong)(1000000L * mFpsDenom / mFpsNum);

            Check(MF.MFStartup());
            mMFIsStarted = true;
            mEncoderFactory = EncoderFactory.Create(format, mRCmode, mDataRate, mQuality);
            IMFSinkWriter* writer;
            Check(MF.MFCreateSinkWriterFromURL(mDestFilePath, &writer));
            mSinkWriter = writer;
            uint stream;
            Check(MF.AddStream(mSinkWriter, mEncoderFactory->Subtype, mWidth, mHeight, (uint)mFpsNum, (uint)mFpsDenom, mEncoderFactory->BitRate, &stream));
            mStreamIndex = stream;
            Check(MF.SetInputMediaType(mSinkWriter, mStreamIndex, EncoderFactory.RGB32, mWidth, mHeight));
            Check(MF.BeginWriting(mSinkWriter));
            mIsConfigured = true;
        }

        /// <summary>
        /// Releases the writer and the encoder settings and shuts Media Foundation down; safe to
        /// call more than once.
        /// </summary>
        public unsafe void ReleaseResources()
        {
            if (mSinkWriter != null)
            {
                MF.Release(mSinkWriter);
                mSinkWriter = null;
            }
            if (mEncoderFactory != null)
            {
                EncoderFactory.Delete(mEncoderFactory);
                mEncoderFactory = null;
            }
            if (mMFIsStarted)
            {
                MF.MFShutdown();
                mMFIsStarted = false;
            }
            mIsConfigured = false;
            mStreamIndex = uint.MaxValue;
        }

        private static void Check(int hr)
        {
            if (hr < 0)
                throw new InvalidOperationException("Media Foundation error 0x" + hr.ToString("X8"));
        }
    }

    /// <summary>
    /// The encoder settings for a video format: the Media Foundation output subtype and bit rate.
    /// </summary>
    internal unsafe struct EncoderFactory
    {
        public static readonly Guid RGB32 = new Guid("00000016-0000-0010-8000-00AA00389B71");
        public static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        public static readonly Guid WMV3 = new Guid("33564D57-0000-0010-8000-00AA00389B71");

        public Guid Subtype;
        public uint BitRate;
        public uint Quality;

        /// <summary>
        /// H264 and WMV are encoded at the given data rate, or by quality (0 to 100) in quality mode;
        /// AVI holds the frames as they are (RGB32).
        /// </summary>
        public static EncoderFactory* Create(VideoCreator.Formats format, VideoCreator.RateControlModes mode, int dataRateKbps, int quality)
        {
            var factory = (EncoderFactory*)System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(EncoderFactory));
            factory->Subtype = format == VideoCreator.Formats.H264 ? H264 : format == VideoCreator.Formats.WMV ? WMV3 : RGB32;
            factory->BitRate = mode == VideoCreator.RateControlModes.Quality ? 0u : (uint)Math.Max(0, dataRateKbps) * 1000;
            factory->Quality = (uint)Math.Max(0, Math.Min(100, quality));
            return factory;
        }

        public static void Delete(EncoderFactory* factory)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)factory);
        }
    }
}
