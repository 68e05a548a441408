// Stand-in for AviFile.AviManager and AviFile.VideoStream (the AviFile library over the Windows
// AVIFile service). The OS video service is not rebuilt: streams accept frames and drop them; no movie is
// written.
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
            return new VideoStream();
        }

        public VideoStream AddVideoStream(Avi.AVICOMPRESSOPTIONS compressOptions, double frameRate, Bitmap firstFrame)
        {
            return new VideoStream();
        }

        public void Close()
        {
        }
    }

    public class VideoStream
    {
        internal VideoStream()
        {
        }

        public void AddFrame(Bitmap bmp)
        {
        }
    }
}
