// Stand-in for the OpenCV C API types (opencv_core): the IplImage header, CvSize, the CvHistogram
// of the histogram functions, and the header of the C++ cv::Mat, with only the fields the callers use.
// Images have one channel of 8-bit unsigned, 16-bit unsigned or 32-bit float pixels.

/// <summary>
/// IplImage: an image header with its pixel buffer. widthStep is the row length in bytes.
/// </summary>
public unsafe struct _IplImage
{
    public int nChannels;
    public int depth;
    public int width;
    public int height;
    public int imageSize;
    public byte* imageData;
    public int widthStep;
}

public struct CvSize
{
    public int width;
    public int height;

    public CvSize(int width, int height)
    {
        this.width = width;
        this.height = height;
    }
}

/// <summary>
/// A one-dimensional histogram of uniform bins over [0, 256) for 8-bit images.
/// </summary>
public unsafe struct CvHistogram
{
    public int type;
    public int size;
    public float* bins;
}

namespace cv
{
    /// <summary>
    /// The header of a cv::Mat of one-byte elements.
    /// </summary>
    public unsafe struct Mat
    {
        public int rows;
        public int cols;
        public byte* data;
    }
}
