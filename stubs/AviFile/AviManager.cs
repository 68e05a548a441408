// Stand-in for AviFile.AviManager and AviFile.VideoStream (the AviFile library over the Windows
// AVIFile service). The OS video service is not rebuilt: streams take their frames and count them,
// and no movie is written.
using System.Drawing;

namespace AviFile
{
    public class AviManager
    {
        public AviManager(string fileName, bool open)
        {
        }

        public VideoStream AddVideoStream(bool isCompressed, double frameRate, Bitmap firstFrame)
        {
            return new VideoStream(frameRate, firstFrame);
        }

        public VideoStream AddVideoStream(Avi.AVICOMPRESSOPTIONS compressOptions, double frameRate, Bitmap firstFrame)
        {
            return new VideoStream(frameRate, firstFrame);
        }

        public void Close()
        {
        }
    }

    public class VideoStream
    {
        public double FrameRate { get; }

        public int CountFrames { get; private set; }

        internal VideoStream(double frameRate, Bitmap firstFrame)
        {
            FrameRate = frameRate;
            CountFrames = 1;
        }

        public void AddFrame(Bitmap bmp)
        {
            CountFrames++;
        }
    }
}
