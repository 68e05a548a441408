using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.Common
{
    /// <summary>
    /// An image that views and 3D objects read on demand. Each GetData call hands out an
    /// ImageData that the caller disposes, or null when the source cannot serve the request.
    /// </summary>
    public interface IImageSource
    {
        int Width { get; }

        int Height { get; }

        PixelFormat Format { get; }

        /// <summary>
        /// True when GetData serves any part of the image, so a large image can be read in parts.
        /// </summary>
        bool SupportsSplit { get; }

        /// <summary>
        /// The whole image.
        /// </summary>
        ImageData GetData();

        /// <summary>
        /// The part of the image inside rect, taking every sampling-th pixel; a sampling below 1
        /// means every pixel.
        /// </summary>
        ImageData GetData(Int32Rect rect, int sampling);
    }
}
