using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    /// <summary>
    /// A fluorescence channel of a frame: channel A (Fluorescence) or B (Fluorescence2). Its image
    /// is the camera bitmap stored with the frame.
    /// </summary>
    public class FlsChannel : FrameChannel
    {
        private PIFlsImage mDBFlsImage;

        public int FlsImageID => ChannelType == Channels.Fluorescence2 ? mDBChannel.FlsChannelBID : mDBChannel.FlsChannelAID;

        /// <summary>
        /// Excitation wavelength (nm) and exposure time as stored with the image; 0 when not stored.
        /// </summary>
        public double ExcitationWavelength => DBFlsImage?.ExcitationWavelength ?? 0;

        public double ExposureTime => DBFlsImage?.ExposureTime ?? 0;

        private PIFlsImage DBFlsImage => mDBFlsImage ?? (mDBFlsImage = Frame.Database.DB.PIFlsImages.GetFlsImageByID(FlsImageID));


        public FlsChannel(ModelFrame frame, ImageDBFrameChannel dbChannel) : base(frame, dbChannel)
        {
            Name = "Fluorescence";
        }


        public override ChannelImage GetChannelImage()
        {
            var image = FlsImage.CreateFromFlsImage(Frame.Database, FlsImageID);
            if (image != null) {
                image.SourceChannel = this;
                return image;
            }

            return null;
        }
    }


    /// <summary>
    /// A stored fluorescence image, served as unmanaged 8-bit grey pixels.
    /// </summary>
    public class FlsImage : ChannelImage
    {
        private ImageDBStoredImageObject mDBImage;


        /// <summary>
        /// Like the other single images, only the whole image without sampling is served.
        /// </summary>
        public override ImageData GetData(Int32Rect rect, int sampling)
        {
            ImageData data = mDBImage.Image;
            if (data != null && data.ValidManagedBitmap && data.Width == rect.Width && data.Height == rect.Height &&
                rect.X == 0 && rect.Y == 0 && sampling <= 1) {
                BitmapSource bitmap = data.Bitmap;
                if (bitmap.Format != PixelFormats.Gray8) {
                    bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
                }
                return ImageData.FromBitmapToUnmanaged(bitmap);
            }

            return null;
        }


        public override void Dispose()
        {
            mDBImage.Dispose();
            base.Dispose();
        }


        public static FlsImage CreateFromFlsImage(ImageDB database, int flsImageID)
        {
            if (database == null || !database.IsOnline) {
                return null;
            }

            var flsImage = database.LoadImageObject(ImageDB.ImageObjectClass.FlsImage, flsImageID);
            if (flsImage != null) {
                var image = new FlsImage(flsImage);
                image.Histogram = flsImage.Histogram?.Select(i => (int) i).ToArray();
                image.MinValue = 0;
                image.MaxValue = 255;
                return image;
            }

            return null;
        }


        private FlsImage(ImageDBStoredImageObject image) : base(Formats.Bitmap, image.Width, image.Height)
        {
            mDBImage = image;
            SupportsSampling = false;
            SupportsSplit = false;
        }
    }
}
