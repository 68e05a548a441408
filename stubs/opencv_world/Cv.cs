// Stand-in for the OpenCV C API functions (opencv_core, opencv_imgproc) that the decompiled 010
// code calls, written for one-channel images of 8-bit unsigned, 16-bit unsigned or 32-bit float
// pixels. Borders repeat the edge pixel, as OpenCV's default border does for these filters.
using System;
using System.Runtime.InteropServices;

public static unsafe class Cv
{
    public const int IPL_DEPTH_8U = 8;
    public const int IPL_DEPTH_16U = 16;
    public const int IPL_DEPTH_32F = 32;
    public const int CV_BLUR = 1;
    public const int CV_GAUSSIAN = 2;
    public const int CV_THRESH_BINARY = 0;
    public const int CV_THRESH_BINARY_INV = 1;
    public const int CV_ADAPTIVE_THRESH_MEAN_C = 0;
    public const int CV_ADAPTIVE_THRESH_GAUSSIAN_C = 1;
    public const int CV_HIST_ARRAY = 0;

    public static _IplImage* cvCreateImage(CvSize size, int depth, int channels)
    {
        if (channels != 1 || (depth != IPL_DEPTH_8U && depth != IPL_DEPTH_16U && depth != IPL_DEPTH_32F))
            throw new NotSupportedException("Only one-channel 8U, 16U and 32F images are supported");
        var img = (_IplImage*)Marshal.AllocHGlobal(sizeof(_IplImage));
        img->nChannels = 1;
        img->depth = depth;
        img->width = size.width;
        img->height = size.height;
        img->widthStep = (size.width * (depth / 8) + 3) & ~3;
        img->imageSize = img->widthStep * size.height;
        img->imageData = (byte*)Marshal.AllocHGlobal(Math.Max(img->imageSize, 1));
        Clear(img->imageData, img->imageSize);
        return img;
    }

    public static void cvReleaseImage(_IplImage** image)
    {
        if (*image == null)
            return;
        Marshal.FreeHGlobal((IntPtr)(*image)->imageData);
        Marshal.FreeHGlobal((IntPtr)(*image));
        *image = null;
    }

    /// <summary>
    /// Copies src to dst (same size and depth); with a mask, only where the 8-bit mask is not 0.
    /// </summary>
    public static void cvCopy(void* src, void* dst, void* mask)
    {
        _IplImage* s = (_IplImage*)src, d = (_IplImage*)dst, m = (_IplImage*)mask;
        CheckSameSize(s, d);
        int bpp = s->depth / 8;
        for (int y = 0; y < s->height; y++)
        {
            byte* sr = s->imageData + y * s->widthStep, dr = d->imageData + y * d->widthStep;
            if (m == null)
            {
                Buffer.MemoryCopy(sr, dr, d->widthStep, s->width * bpp);
                continue;
            }
            byte* mr = m->imageData + y * m->widthStep;
            for (int x = 0; x < s->width; x++)
                if (mr[x] != 0)
                    for (int b = 0; b < bpp; b++)
                        dr[x * bpp + b] = sr[x * bpp + b];
        }
    }

    /// <summary>
    /// CV_BLUR (box mean) or CV_GAUSSIAN smoothing with a size1 x size2 kernel (size2 0 means
    /// size1). A Gaussian's sigma 0 comes from the size as OpenCV does: 0.3 * ((k - 1) / 2 - 1) + 0.8.
    /// </summary>
    public static void cvSmooth(void* src, void* dst, int smoothtype, int size1, int size2, double sigma1, double sigma2)
    {
        _IplImage* s = (_IplImage*)src, d = (_IplImage*)dst;
        CheckSameSize(s, d);
        if (size2 == 0)
            size2 = size1;
        if (sigma2 == 0)
            sigma2 = sigma1;
        double[] kx = Kernel(smoothtype, size1, sigma1), ky = Kernel(smoothtype, size2, sigma2);
        float[] img = Read(s);
        img = Convolve(img, s->width, s->height, kx, ky);
        Write(d, img);
    }

    /// <summary>
    /// Sets dst to max_value where src is above the threshold (CV_THRESH_BINARY) or not above it
    /// (CV_THRESH_BINARY_INV), else 0. Returns the threshold.
    /// </summary>
    public static double cvThreshold(void* src, void* dst, double threshold, double max_value, int threshold_type)
    {
        _IplImage* s = (_IplImage*)src, d = (_IplImage*)dst;
        CheckSameSize(s, d);
        float[] img = Read(s);
        for (int i = 0; i < img.Length; i++)
            img[i] = (img[i] > threshold) == (threshold_type == CV_THRESH_BINARY) ? (float)max_value : 0;
        Write(d, img);
        return threshold;
    }

    /// <summary>
    /// Thresholds each pixel of an 8-bit image against the mean (CV_ADAPTIVE_THRESH_MEAN_C) or the
    /// Gaussian-weighted mean (CV_ADAPTIVE_THRESH_GAUSSIAN_C) of its block_size neighbourhood
    /// minus param1: dst is max_value where src is above that level (binary) or not (inverted).
    /// </summary>
    public static void cvAdaptiveThreshold(void* src, void* dst, double max_value, int adaptive_method, int threshold_type, int block_size, double param1)
    {
        _IplImage* s = (_IplImage*)src, d = (_IplImage*)dst;
        CheckSameSize(s, d);
        if (block_size % 2 != 1 || block_size < 3)
            throw new ArgumentException("block_size must be odd and at least 3");
        float[] img = Read(s);
        int method = adaptive_method == CV_ADAPTIVE_THRESH_GAUSSIAN_C ? CV_GAUSSIAN : CV_BLUR;
        double[] k = Kernel(method, block_size, 0);
        float[] mean = Convolve(img, s->width, s->height, k, k);
        for (int i = 0; i < img.Length; i++)
            img[i] = (img[i] > Math.Round(mean[i]) - param1) == (threshold_type == CV_THRESH_BINARY) ? (float)max_value : 0;
        Write(d, img);
    }

    public static CvHistogram* cvCreateHist(int dims, int* sizes, int type, float** ranges, int uniform)
    {
        if (dims != 1 || type != CV_HIST_ARRAY)
            throw new NotSupportedException("Only one-dimensional array histograms are supported");
        var hist = (CvHistogram*)Marshal.AllocHGlobal(sizeof(CvHistogram));
        hist->type = type;
        hist->size = sizes[0];
        hist->bins = (float*)Marshal.AllocHGlobal(sizes[0] * sizeof(float));
        Clear((byte*)hist->bins, sizes[0] * sizeof(float));
        return hist;
    }

    /// <summary>
    /// Counts the 8-bit pixels of image[0] (where the mask is not 0) into bins spread evenly over
    /// 0..255; adds to the counts when accumulate is not 0.
    /// </summary>
    public static void cvCalcHist(_IplImage** image, CvHistogram* hist, int accumulate, void* mask)
    {
        _IplImage* s = image[0], m = (_IplImage*)mask;
        if (s->depth != IPL_DEPTH_8U)
            throw new NotSupportedException("Histograms are made of 8-bit images");
        if (accumulate == 0)
            Clear((byte*)hist->bins, hist->size * sizeof(float));
        for (int y = 0; y < s->height; y++)
            for (int x = 0; x < s->width; x++)
                if (m == null || m->imageData[y * m->widthStep + x] != 0)
                    hist->bins[s->imageData[y * s->widthStep + x] * hist->size / 256]++;
    }

    public static float cvQueryHistValue_1D(CvHistogram* hist, int idx0)
    {
        return hist->bins[idx0];
    }

    public static void cvReleaseHist(CvHistogram** hist)
    {
        if (*hist == null)
            return;
        Marshal.FreeHGlobal((IntPtr)(*hist)->bins);
        Marshal.FreeHGlobal((IntPtr)(*hist));
        *hist = null;
    }

    /// <summary>
    /// new cv::Mat(rows, cols, CV_8UC1, Scalar(0)).
    /// </summary>
    public static cv.Mat* cvNewMat8U(int rows, int cols)
    {
        var mat = (cv.Mat*)Marshal.AllocHGlobal(sizeof(cv.Mat));
        mat->rows = rows;
        mat->cols = cols;
        mat->data = (byte*)Marshal.AllocHGlobal(Math.Max(rows * cols, 1));
        Clear(mat->data, rows * cols);
        return mat;
    }

    /// <summary>
    /// The cv::Mat destructor; with deleteMemory (the scalar deleting destructor's flag 1) the
    /// header is freed too.
    /// </summary>
    public static void cvDestroyMat(cv.Mat* mat, int deleteMemory)
    {
        Marshal.FreeHGlobal((IntPtr)mat->data);
        mat->data = null;
        if ((deleteMemory & 1) != 0)
            Marshal.FreeHGlobal((IntPtr)mat);
    }

    private static void Clear(byte* p, int n)
    {
        for (int i = 0; i < n; i++)
            p[i] = 0;
    }

    private static void CheckSameSize(_IplImage* a, _IplImage* b)
    {
        if (a == null || b == null || a->width != b->width || a->height != b->height)
            throw new ArgumentException("Images must have the same size");
    }

    private static float[] Read(_IplImage* img)
    {
        var data = new float[img->width * img->height];
        for (int y = 0; y < img->height; y++)
        {
            byte* row = img->imageData + y * img->widthStep;
            for (int x = 0; x < img->width; x++)
                data[y * img->width + x] = img->depth == IPL_DEPTH_32F ? ((float*)row)[x] : img->depth == IPL_DEPTH_16U ? ((ushort*)row)[x] : row[x];
        }
        return data;
    }

    // Integer images take the value rounded and saturated, as OpenCV's conversions do.
    private static void Write(_IplImage* img, float[] data)
    {
        for (int y = 0; y < img->height; y++)
        {
            byte* row = img->imageData + y * img->widthStep;
            for (int x = 0; x < img->width; x++)
            {
                float v = data[y * img->width + x];
                if (img->depth == IPL_DEPTH_32F)
                    ((float*)row)[x] = v;
                else if (img->depth == IPL_DEPTH_16U)
                    ((ushort*)row)[x] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(v)));
                else
                    row[x] = (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
            }
        }
    }

    private static double[] Kernel(int smoothtype, int size, double sigma)
    {
        if (size < 1 || size % 2 == 0)
            throw new ArgumentException("Kernel size must be odd and positive");
        var k = new double[size];
        if (smoothtype == CV_BLUR)
        {
            for (int i = 0; i < size; i++)
                k[i] = 1.0 / size;
            return k;
        }
        if (smoothtype != CV_GAUSSIAN)
            throw new NotSupportedException("Only CV_BLUR and CV_GAUSSIAN smoothing are supported");
        if (sigma <= 0)
            sigma = 0.3 * ((size - 1) * 0.5 - 1) + 0.8;
        double sum = 0;
        for (int i = 0; i < size; i++)
        {
            double x = i - (size - 1) / 2.0;
            k[i] = Math.Exp(-x * x / (2 * sigma * sigma));
            sum += k[i];
        }
        for (int i = 0; i < size; i++)
            k[i] /= sum;
        return k;
    }

    // Separable convolution, rows with kx then columns with ky.
    private static float[] Convolve(float[] img, int w, int h, double[] kx, double[] ky)
    {
        var tmp = new float[img.Length];
        var res = new float[img.Length];
        int rx = kx.Length / 2, ry = ky.Length / 2;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double acc = 0;
                for (int k = 0; k < kx.Length; k++)
                    acc += kx[k] * img[y * w + Math.Min(Math.Max(x + k - rx, 0), w - 1)];
                tmp[y * w + x] = (float)acc;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                double acc = 0;
                for (int k = 0; k < ky.Length; k++)
                    acc += ky[k] * tmp[Math.Min(Math.Max(y + k - ry, 0), h - 1) * w + x];
                res[y * w + x] = (float)acc;
            }
        return res;
    }
}
