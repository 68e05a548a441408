using System.Windows.Media;
using RENRIVAN.Common;

namespace RENRIVAN.Capture.UI.ImageViewers
{
    /// <summary>
    /// Presents a reconstructed or camera image to the image views. The wrapped image stays with
    /// its producer; GetData hands out copies that the caller disposes.
    /// </summary>
    public class ImageDataWrapImage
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
        /// A copy of the image with its own memory, for the caller to dispose.
        /// </summary>
        public ImageData GetData()
        {
            return new ImageData(mImageData);
        }
    }
}
