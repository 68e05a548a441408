using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RENRIVAN.ImageProcessing;

/// <summary>
/// The module functions the decompiled wrappers call (the native side of this mixed-mode
/// library), written in C#: the C++ operators and destructors of the native types, a tick-count
/// read, and the OpenCV C functions, which the OpenCV stand-in performs.
/// </summary>
internal static unsafe class NativeModule
{
    /// <summary>
    /// Reads the tick counter (cvGetTickCount); callers that only mark a point in time drop it.
    /// </summary>
    internal static long cvGetTickCount()
    {
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// The PointVector destructor: frees the points it holds.
    /// </summary>
    internal static void DestroyPointVector(PointVector* points)
    {
        Marshal.FreeHGlobal((IntPtr)points->data);
        points->data = null;
        points->count = 0;
        points->capacity = 0;
    }

    /// <summary>
    /// The cv::Mat scalar deleting destructor; flags bit 1 frees the header too.
    /// </summary>
    internal static void DestroyMat(cv.Mat* mat, int flags)
    {
        Cv.cvDestroyMat(mat, flags);
    }

    /// <summary>
    /// Frees memory from Marshal.AllocHGlobal (the C++ sized delete).
    /// </summary>
    internal static void delete(void* ptr, ulong size)
    {
        Marshal.FreeHGlobal((IntPtr)ptr);
    }

    internal static void cvSmooth(void* src, void* dst, int smoothtype, int size1, int size2, double sigma1, double sigma2)
    {
        Cv.cvSmooth(src, dst, smoothtype, size1, size2, sigma1, sigma2);
    }

    internal static void cvCopy(void* src, void* dst, void* mask)
    {
        Cv.cvCopy(src, dst, mask);
    }

    internal static double cvThreshold(void* src, void* dst, double threshold, double maxValue, int type)
    {
        return Cv.cvThreshold(src, dst, threshold, maxValue, type);
    }

    internal static void cvAdaptiveThreshold(void* src, void* dst, double maxValue, int adaptiveMethod, int thresholdType, int blockSize, double param1)
    {
        Cv.cvAdaptiveThreshold(src, dst, maxValue, adaptiveMethod, thresholdType, blockSize, param1);
    }
}

/// <summary>
/// A growable unmanaged list of points (the native std::vector of points; 24 bytes).
/// </summary>
internal unsafe struct PointVector
{
    public IntPoint* data;
    public long count;
    public long capacity;

    public static PointVector* New()
    {
        var v = (PointVector*)Marshal.AllocHGlobal(sizeof(PointVector));
        *v = default(PointVector);
        return v;
    }

    public static void Add(PointVector* v, IntPoint p)
    {
        if (v->count == v->capacity)
        {
            long capacity = Math.Max(16, v->capacity * 2);
            v->data = (IntPoint*)(v->data == null
                ? Marshal.AllocHGlobal((IntPtr)(capacity * sizeof(IntPoint)))
                : Marshal.ReAllocHGlobal((IntPtr)v->data, (IntPtr)(capacity * sizeof(IntPoint))));
            v->capacity = capacity;
        }
        v->data[v->count++] = p;
    }
}

/// <summary>
/// The native helper functions of this library's C++ side: its allocator and the panorama builder
/// interface that PanoramaBuilder wraps.
/// </summary>
internal static unsafe partial class CppInterface
{
    /// <summary>
    /// Frees memory from Marshal.AllocHGlobal (the library's malloc counterpart).
    /// </summary>
    internal static void my_free(void* ptr)
    {
        Marshal.FreeHGlobal((IntPtr)ptr);
    }

    internal static void my_free(void* ptr, ulong size)
    {
        Marshal.FreeHGlobal((IntPtr)ptr);
    }
}
