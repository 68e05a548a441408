using RENRIVAN.ImageProcessing;

namespace RENRIVAN.ImageApplications.Stitching
{
    // Callbacks the panorama builder makes into PanoramaBuilder.

    /// <summary>Asks for the pixels of the input image with this handle (null when unavailable).</summary>
    public delegate IPImage GetImageForBuilderDelegate(int handle);

    /// <summary>Hands the pixels of the input image with this handle back.</summary>
    public delegate void BuilderReleaseImageDelegate(int handle);

    /// <summary>Reports progress from 0 to 100.</summary>
    public delegate void ProgressReportValueDelegate(int value);

    /// <summary>Reports what the builder is doing.</summary>
    public delegate void ProgressReportStringDelegate(string text);

    /// <summary>Asks whether the build should stop.</summary>
    public delegate bool ShouldCancelDelegate();
}
