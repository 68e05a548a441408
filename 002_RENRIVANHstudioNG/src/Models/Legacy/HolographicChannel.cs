/*
 * Adds the optical properties of holographic channels: wavelength, refractive indices of object
 * and medium, pixel scale and the palette colouring, all read from the database record. The save
 * methods write to that record and then notify the frame with the kind of change, and a colouring
 * change also removes the stored thumbnail. HolographicSingleChannel builds a SingleHologramImage
 * from the stored phase matrix and copies scale and colouring into it. SingleHologramImage serves
 * only its whole unmanaged float matrix.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.ImageDatabase;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    public abstract class HolographicChannel : FrameChannel
    {
        public short WaveLengthNm => mDBChannel.WaveLengthNm;

        /// <summary>
        /// Divides by 1000.0 so 532 nm becomes 0.532 µm and not an integer 0.
        /// </summary>
        public double WaveLengthUm => WaveLengthNm / 1000.0;

        public double RefIndexObject => mDBChannel.RefIndexObject;

        public double RefIndexMedium => mDBChannel.RefIndexMedium;

        public override double UmPerPixel => mDBChannel.UmPerPixel;

        /// <summary>
        /// Height per unit of phase value, from the current refractive indices.
        /// </summary>
        public double ZscaleUmPerPixelValue => GetZScaleUmPerPixelValue(RefIndexObject, RefIndexMedium);


        public HolographicChannel(ModelFrame frame, ImageDBFrameChannel dbChannel) : base(frame, dbChannel)
        {
            Name = "Holographic";
        }
        

        public void SaveRefIndexes(double refIndexObject, double refIndexMedium)
        {
            mDBChannel.SaveRefIndexes(refIndexObject, refIndexMedium);
            // Notifies after the write so listeners read the new values.
            Frame.NotifyChange(ModelFrame.FrameChange.BasicData, null);
        }


        /// <summary>
        /// Ignores null and itself, so copying from itself writes nothing and raises no
        /// notification.
        /// </summary>
        public void SaveRefIndexesFrom(HolographicChannel channel)
        {
            if (channel != null && channel != this) {
                SaveRefIndexes(channel.RefIndexObject, channel.RefIndexMedium);
            }
        }


        /// <summary>
        /// A null palette is replaced by a black-to-white ramp, black at 0 and white at 255. The
        /// stored thumbnail was drawn with the old colours, so it is removed.
        /// </summary>
        public void SaveColoring(List<PaletteItem> paletteItems, float max, float min)
        {
            if (paletteItems == null) {
                paletteItems = new List<PaletteItem>();
                paletteItems.Add(new PaletteItem(System.Windows.Media.Colors.Black, 0));
                paletteItems.Add(new PaletteItem(System.Windows.Media.Colors.White, 255));
            }

            mDBChannel.SaveColoring(paletteItems, max, min);
            ClearThumb();
            Frame.NotifyChange(ModelFrame.FrameChange.Coloring, null);
        }


        public void SaveColoringFrom(HolographicChannel channel)
        {
            if (channel != null && channel != this) {
                channel.GetColoring(out var items, out var max, out var min);
                SaveColoring(items, max, min);
            }
        }


        public List<PaletteItem> GetColorPaletteItems()
        {
            return mDBChannel.GetColorPaletteItems();
        }


        public BitmapPalette GetColorPalette()
        {
            return GraphicsTools.PaletteItemsToBitmapPalette(GetColorPaletteItems());
        }


        /// <summary>
        /// Note the out order: max first, then min.
        /// </summary>
        public void GetColorBounds(out float max, out float min)
        {
            mDBChannel.GetColorBounds(out max, out min);
        }


        public void GetColoring(out List<PaletteItem> items, out float max, out float min)
        {
            items = GetColorPaletteItems();
            GetColorBounds(out max, out min);
        }
        
        /// <summary>
        /// Wavelength divided by the index difference, e.g. 0.532 µm / (1.38 − 1.33) = 10.64; equal
        /// indices return 1 to avoid dividing by zero.
        /// </summary>
        public double GetZScaleUmPerPixelValue(double refIndexObject, double refIndexMedium)
        {
            if (refIndexObject == refIndexMedium)
                return 1;
            
            return WaveLengthUm / (refIndexObject - refIndexMedium);
        }
    }


    public class HolographicSingleChannel : HolographicChannel
    {
        public int HologramID => mDBChannel.HologramID;

        public int PhaseMatrixID => mDBChannel.GetPhaseMatrixID();


        public HolographicSingleChannel(ModelFrame frame, ImageDBFrameChannel dbChannel) : base(frame, dbChannel)
        {
        }


        /// <summary>
        /// Returns the image of the phase matrix with scale and colouring applied, or null if the
        /// database is offline or the matrix is missing.
        /// </summary>
        public override ChannelImage GetChannelImage()
        {
            var image = SingleHologramImage.CreateFromPhaseMatrix(Frame.Database,
                mDBChannel.GetPhaseMatrixID());
            if (image != null) {
                image.SourceChannel = this;
                image.XYscaleUmPerPixel = UmPerPixel;
                image.ZscaleUmPerPixelValue = ZscaleUmPerPixelValue;

                GetColorBounds(out var cMax, out var cMin);
                image.ColorRangeMin = cMin;
                image.ColorRangeMax = cMax;
                image.PaletteItems = GetColorPaletteItems();

                return image;
            }

            return null;
        }
    }


    public class SingleHologramImage : ChannelImage
    {
        private ImageDBStoredImageObject mDBImage;


        /// <summary>
        /// Serves only the full image at origin with sampling 0 or 1 and valid unmanaged data;
        /// anything else returns null.
        /// </summary>
        public override ImageData GetData(Int32Rect rect, int sampling)
        {
            ImageData data = mDBImage.Image;
            if (data != null && data.ValidUnmanaged && data.Width == rect.Width && data.Height == rect.Height &&
                rect.X == 0 && rect.Y == 0 && sampling <= 1) {
                return new ImageData(data);
            }

            return null;
        }


        public override void Dispose()
        {
            mDBImage.Dispose();
            base.Dispose();
        }


        /// <summary>
        /// Returns null for a null or offline database or a missing object; copies histogram as int
        /// counts and the stored value range.
        /// </summary>
        public static SingleHologramImage CreateFromPhaseMatrix(ImageDB database, int phaseMatrixID)
        {
            if (database == null || !database.IsOnline) {
                return null;
            }

            var phaseMatrix =
                database.LoadImageObject(ImageDB.ImageObjectClass.SingleHologramPhaseMatrix, phaseMatrixID);
            if (phaseMatrix != null) {
                var hologImage = new SingleHologramImage(phaseMatrix);
                hologImage.Histogram = phaseMatrix.Histogram.Select(i => (int) i).ToArray();
                hologImage.MinValue = phaseMatrix.MinValue;
                hologImage.MaxValue = phaseMatrix.MaxValue;
                return hologImage;
            }

            return null;
        }


        /// <summary>
        /// No region or sampling support, so FrameChannel fetches it whole and scales the bitmap
        /// itself.
        /// </summary>
        private SingleHologramImage(ImageDBStoredImageObject image) : base(Formats.Float,
            image.Width, image.Height)
        {
            mDBImage = image;
            SupportsSampling = false;
            SupportsSplit = false;
        }
    }
}
