/*
 * Wraps stored channel images so callers can read pixel data by region and sampling step. The
 * abstract base holds size, scale, histogram, value range, colour range and palette, and funnels
 * every GetData overload into one abstract GetData(rect, sampling). PanoramaImage assembles float
 * parts into a CompositeImage, so it can return any region at a reduced sampling.
 * PhaseContrastImage hands out only its whole stored bitmap. HolographicPanoramaChannel builds a
 * PanoramaImage through its static factory and then fills in scale and colouring, so those fields
 * are valid only after the channel has set them; callers dispose the image when done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using RENRIVAN.Common;
using RENRIVAN.ImageDatabase;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    /// <summary>
    /// Base for a channel's image; the public fields are filled partly by the factory of the
    /// subclass and partly by the channel that requests the image.
    /// </summary>
    public abstract class ChannelImage : IDisposable
    {
        public FrameChannel SourceChannel;


        public Formats Format;


        public int Width;


        public int Height;


        /// <summary>
        /// When true, GetData honours a sampling step above 1; FrameChannel otherwise fetches full
        /// resolution and scales the bitmap itself.
        /// </summary>
        public bool SupportsSampling;


        /// <summary>
        /// When true, GetData can return an arbitrary sub-rectangle; otherwise only the full image
        /// is served.
        /// </summary>
        public bool SupportsSplit;

        public int[] Histogram;


        public float MinValue;


        public float MaxValue;


        /// <summary>
        /// Value bounds mapped onto the palette when float data is turned into a bitmap.
        /// </summary>
        public float ColorRangeMin;


        public float ColorRangeMax;


        public List<PaletteItem> PaletteItems;


        public double XYscaleUmPerPixel;


        public double ZscaleUmPerPixelValue;


        public enum Formats
        {
            Float,
            Bitmap
        }

        /// <summary>
        /// Pixel count, e.g. 1024 by 768 gives 786432.
        /// </summary>
        public int Area => Width * Height;

        /// <summary>
        /// Physical width; for 1024 pixels at 0.5 µm per pixel this gives 512 µm.
        /// </summary>
        public double WidthUm => Width * XYscaleUmPerPixel;

        public double HeightUm => Height * XYscaleUmPerPixel;

        public double AreaUm2 => WidthUm * HeightUm;


        public ChannelImage(Formats format, int width, int height)
        {
            Format = format;
            Width = width;
            Height = height;
        }


        /// <summary>
        /// The finalizer calls the same Dispose, so subclasses' Dispose can run twice, once
        /// explicitly and again on finalization.
        /// </summary>
        ~ChannelImage()
        {
            Dispose();
        }
        
        public virtual void Dispose()
        {
        }


        /// <summary>
        /// Core accessor: rect is in full-resolution pixels and sampling is the step between read
        /// pixels, with 0 or 1 meaning full resolution.
        /// </summary>
        public abstract ImageData GetData(Int32Rect rect, int sampling);


        /// <summary>
        /// Whole image at full resolution.
        /// </summary>
        public virtual ImageData GetData()
        {
            return GetData(new Int32Rect(0, 0, Width, Height), 0);
        }


        public virtual ImageData GetData(Int32Rect rect)
        {
            return GetData(rect, 0);
        }


        public virtual ImageData GetData(int sampling)
        {
            return GetData(new Int32Rect(0, 0, Width, Height), sampling);
        }


        /// <summary>
        /// Default gives no overview image.
        /// </summary>
        public virtual ImageData GetOverviewData()
        {
            return null;
        }
    }


    public class HolographicPanoramaChannel : HolographicChannel
    {
        public HolographicPanoramaChannel(ModelFrame frame, ImageDBFrameChannel dbChannel) : base(frame, dbChannel)
        {
        }


        /// <summary>
        /// Builds a PanoramaImage for the stored panorama and copies this channel's scale and
        /// colouring into it; returns null when the database is offline or the panorama is missing.
        /// </summary>
        public override ChannelImage GetChannelImage()
        {
            var image = PanoramaImage.CreateFromPanorama(Frame.Database, mDBChannel.PanoramaID);
            if (image != null) {
                image.SourceChannel = this;
                image.XYscaleUmPerPixel = UmPerPixel;
                image.ZscaleUmPerPixelValue = ZscaleUmPerPixelValue;

                // GetColorBounds returns max first, so the values are swapped into min and max
                // here.
                GetColorBounds(out var cMax, out var cMin);
                image.ColorRangeMin = cMin;
                image.ColorRangeMax = cMax;
                image.PaletteItems = GetColorPaletteItems();

                return image;
            }

            return null;
        }
    }


    /// <summary>
    /// Float panorama made of stored parts; supports regions and sampling through CompositeImage.
    /// </summary>
    public class PanoramaImage : ChannelImage
    {
        private ImageDBStoredImageObject mDBImage;
        private CompositeImage mCompositeImage;


        /// <summary>
        /// Copies the requested region into newly allocated unmanaged memory of Area * 4 bytes (one
        /// float per pixel); the returned ImageData frees that memory through its release callback
        /// when disposed.
        /// </summary>
        public override ImageData GetData(Int32Rect rect, int sampling)
        {
            ImageData data = null;

            // 0 and negative steps are treated as full resolution.
            if (sampling < 1) sampling = 1;
            var dataSize = mCompositeImage.GetPartSize(new IntRect(rect), sampling);
            // An empty region gives null instead of a zero-sized buffer.
            if (dataSize.Area > 0) {
                var dataPtr = Marshal.AllocHGlobal(dataSize.Area * sizeof(float));
                mCompositeImage.GetPartToBuffer(new IntRect(rect), dataPtr, sampling);
                data = new ImageData(dataSize.width, dataSize.height, dataPtr,
                    dataSize.width, PixelFormats.Gray32Float, () => { Marshal.FreeHGlobal(dataPtr); });
            }

            return data;
        }


        public override void Dispose()
        {
            base.Dispose();
            mDBImage.Dispose();
        }


        /// <summary>
        /// Returns null when the database is null or offline, or the object cannot be loaded; the
        /// histogram counts are cast to int and the stored min and max are copied.
        /// </summary>
        public static PanoramaImage CreateFromPanorama(ImageDB database, int panoramaID)
        {
            if (database == null || !database.IsOnline) {
                return null;
            }

            var panorama = database.LoadImageObject(ImageDB.ImageObjectClass.Panorama, panoramaID);
            if (panorama != null) {
                var panImage = new PanoramaImage(panorama);
                panImage.Histogram = panorama.Histogram.Select(i => (int) i).ToArray();
                panImage.MinValue = panorama.MinValue;
                panImage.MaxValue = panorama.MaxValue;
                return panImage;
            }

            return null;
        }


        /// <summary>
        /// Registers each stored part with the composite at its own offset, so region reads can
        /// span part boundaries.
        /// </summary>
        private PanoramaImage(ImageDBStoredImageObject image) : base(Formats.Float,
            image.Width, image.Height)
        {
            mDBImage = image;
            mCompositeImage = new CompositeImage();
            foreach (var part in mDBImage.LargeFloatMatrixParts) {
                mCompositeImage.AddSourceImage(new FloatMatrixInputImage(part),
                    part.PartRect.X, part.PartRect.Y);
            }

            SupportsSampling = true;
            SupportsSplit = true;
        }

        /// <summary>
        /// Adapter that lets CompositeImage load a stored part's float data on demand and release
        /// it again.
        /// </summary>
        private class FloatMatrixInputImage : IPInputImage
        {
            private ImageDBStoredImageObject.LargeFloatMatrixPart mImagePart;
            private ImageData mImageData;


            public FloatMatrixInputImage(ImageDBStoredImageObject.LargeFloatMatrixPart imagePart)
            {
                mImagePart = imagePart;
                Format = DataFormat.Float;
                Width = imagePart.PartRect.Width;
                Height = imagePart.PartRect.Height;
            }


            /// <summary>
            /// Loads the part's data and exposes its pointer; returns null if the part has no data.
            /// </summary>
            public override IPImage Use()
            {
                mImageData = mImagePart.GetData();
                if (mImageData != null) {
                    Data = mImageData.Data;
                    return this;
                }

                return null;
            }


            /// <summary>
            /// Expects a preceding Use that returned this, since it disposes the loaded data
            /// without a null check.
            /// </summary>
            public override void Release()
            {
                mImageData.Dispose();
                mImageData = null;
                Data = IntPtr.Zero;
            }
        }
    }


    public class PhaseContrastChannel : FrameChannel
    {
        public PhaseContrastChannel(ModelFrame frame, ImageDBFrameChannel dbChannel) : base(frame, dbChannel)
        {
            Name = "Phase contrast";
        }


        /// <summary>
        /// Returns the stored phase-contrast image with this channel as its source, or null if it
        /// cannot be loaded; no scale or colouring is copied.
        /// </summary>
        public override ChannelImage GetChannelImage()
        {
            var image = PhaseContrastImage.CreateFromPhContrastImage(Frame.Database, mDBChannel.PhaseContrastID);
            if (image != null) {
                image.SourceChannel = this;
                return image;
            }

            return null;
        }
    }


    public class PhaseContrastImage : ChannelImage
    {
        private ImageDBStoredImageObject mDBImage;


        /// <summary>
        /// Serves only the full image at origin with sampling 0 or 1, and only when a managed
        /// bitmap is stored; any other request returns null.
        /// </summary>
        public override ImageData GetData(Int32Rect rect, int sampling)
        {
            ImageData data = mDBImage.Image;
            if (data != null && data.ValidManagedBitmap && data.Width == rect.Width && data.Height == rect.Height &&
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


        public static PhaseContrastImage CreateFromPhContrastImage(ImageDB database, int phContrastImageID)
        {
            if (database == null || !database.IsOnline) {
                return null;
            }

            var phContrast = database.LoadImageObject(ImageDB.ImageObjectClass.PhaseContrastImage, phContrastImageID);
            if (phContrast != null) {
                return new PhaseContrastImage(phContrast);
            }

            return null;
        }


        /// <summary>
        /// Bitmap image without region or sampling support, so callers must fetch it whole.
        /// </summary>
        private PhaseContrastImage(ImageDBStoredImageObject image) : base(Formats.Bitmap,
            image.Width, image.Height)
        {
            mDBImage = image;
            SupportsSampling = false;
            SupportsSplit = false;
        }
    }
}
