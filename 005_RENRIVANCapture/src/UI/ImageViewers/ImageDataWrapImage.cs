using System.Windows;
using System.Windows.Media;
using RENRIVAN.Common;

namespace RENRIVAN.Capture.UI.ImageViewers
{
    /// <summary>
    /// Presents a reconstructed or camera image to the image views. The wrapped image stays with
    /// its producer; GetData hands out copies that the caller disposes.
    /// </summary>
    public class ImageDataWrapImage : IImageSource
    {
        private readonly ImageData mImageData;

        public ImageDataWrapImage(ImageData imageData)
        {
            mImageData = imageData;
        }

        public int Width => mImageData.Width;

        public int Height => mImageData.Height;

        public PixelFormat Format => mImageData.Format;

        /// <summary>
        /// Only the whole image is served.
        /// </summary>
        public bool SupportsSplit => false;

        /// <summary>
        /// A copy of the image with its own memory, for the caller to dispose.
        /// </summary>
        public ImageData GetData()
        {
            return new ImageData(mImageData);
        }

        /// <summary>
        /// A copy of the whole image when rect covers all of it without sampling; otherwise null.
        /// </summary>
        public ImageData GetData(Int32Rect rect, int sampling)
        {
            if (rect.X == 0 && rect.Y == 0 && rect.Width == Width && rect.Height == Height && sampling <= 1)
                return GetData();

            return null;
        }
    }
}
