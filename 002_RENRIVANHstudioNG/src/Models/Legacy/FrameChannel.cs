/*
 * Base for a frame's channel, wrapping its database record and turning the ChannelImage supplied
 * by a subclass into WPF bitmaps. Thumbnails are read from the database and, when unusable,
 * rebuilt from a down-sampled image and stored again. Image parts are clipped to the image bounds
 * and rendered either from a managed bitmap or from float data mapped through the palette and
 * colour range. Each bitmap method creates its own ChannelImage and disposes it before returning.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.ImageDatabase;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    public abstract class FrameChannel
    {
        protected ImageDBFrameChannel mDBChannel;

        public ModelFrame Frame { get; protected set; }

        public Channels ChannelType => mDBChannel.ChannelType;

        /// <summary>
        /// The database stores one option for single and panorama holograms and none for the other
        /// channels; frames look a single hologram up as Single and the other channels as Normal.
        /// </summary>
        public ChannelOptions ChannelOption => ChannelType != Channels.Holographic ? ChannelOptions.Normal
            : mDBChannel.IsPanorama ? mDBChannel.ChannelOption : ChannelOptions.Single;

        public short LensMagnification => mDBChannel.LensMagnification;

        public string Name { get; protected set; }
        
        /// <summary>
        /// 0 unless a subclass knows the pixel scale.
        /// </summary>
        public virtual double UmPerPixel => 0;


        public FrameChannel(ModelFrame frame, ImageDBFrameChannel dbChannel)
        {
            Frame = frame;
            mDBChannel = dbChannel;
        }


        /// <summary>
        /// Uses the stored thumbnail when it holds a valid managed bitmap; otherwise renders a new
        /// one and saves it under the same ID. Returns null when neither works, and nothing is
        /// saved then.
        /// </summary>
        public BitmapSource GetThumbAsBitmap()
        {
            BitmapSource thumb = null;

            var dbObj = Frame.Database.LoadImageObject(ImageDB.ImageObjectClass.ChannelThumb, mDBChannel.GetThumbImageID());
            if (dbObj != null && dbObj.Image != null && dbObj.Image.ValidManagedBitmap) {
                thumb = dbObj.Image.Bitmap;
                dbObj.Dispose();
            }
            else {
                // vorhandenes Thumbnail nicht verwendbar, dann neues erzeugen
                thumb = ProduceThumb();
                if (thumb != null) {
                    var dbThumb = ImageDBNewImageObject.CreateBitmap(thumb);
                    Frame.Database.SaveImageObject(ImageDB.ImageObjectClass.ChannelThumb,
                        mDBChannel.GetThumbImageID(), dbThumb);
                }
            }

            return thumb;
        }
        
        /// <summary>
        /// Removes the stored thumbnail, so the next GetThumbAsBitmap has to render a fresh one.
        /// </summary>
        public virtual void ClearThumb()
        {
            Frame.Database.DeleteImageObject(ImageDB.ImageObjectClass.ChannelThumb,
                mDBChannel.GetThumbImageID());
        }


        /// <summary>
        /// An empty rect means the whole image; otherwise the rect is clipped to the image, e.g.
        /// X=-10, Width=50 becomes X=0, Width=40, and on a 100-pixel-wide image X=80, Width=40
        /// becomes Width=20. A fully outside rect returns null.
        /// </summary>
        public BitmapSource GetImagePartAsBitmap(Int32Rect rect = new Int32Rect(),
            bool fullImageColorRange = false)
        {
            var img = GetChannelImage();
            if (img == null) return null;

            if (rect == new Int32Rect()) {
                rect.X = 0;
                rect.Y = 0;
                rect.Width = img.Width;
                rect.Height = img.Height;
            } else {
                if (rect.X < 0) {
                    rect.Width -= -rect.X;
                    rect.X = 0;
                }

                if (rect.Y < 0) {
                    rect.Height -= -rect.Y;
                    rect.Y = 0;
                }

                if (rect.X + rect.Width > img.Width)
                    rect.Width = img.Width - rect.X;
                if (rect.Y + rect.Height > img.Height)
                    rect.Height = img.Height - rect.Y;

                if (rect.Width <= 0 || rect.Height <= 0) {
                    img.Dispose();
                    return null;
                }
            }

            BitmapSource imgBitmap = null;

            var cRangeMin = img.ColorRangeMin;
            var cRangeMax = img.ColorRangeMax;
            // Uses the image's own data range instead of the channel's colouring bounds.
            if (fullImageColorRange) {
                cRangeMin = img.MinValue;
                cRangeMax = img.MaxValue;
            }

            // Split-capable images return only the region, so the whole returned buffer is
            // rendered.
            if (img.SupportsSplit) {
                using (var data = img.GetData(rect)) {
                    if (data.ValidManagedBitmap) {
                        imgBitmap = data.Bitmap;
                    } else if (data.ValidUnmanaged && data.Format == PixelFormats.Gray32Float) {
                        imgBitmap = GraphicsTools.FloatMatrixToBitmapIndexed(data.Data, data.Width,
                            new IntRect(0, 0, data.Width, data.Height),
                            cRangeMin, cRangeMax, GraphicsTools.PaletteItemsToBitmapPalette(img.PaletteItems));
                    }
                }
            }
            else {
                // Otherwise the full image is fetched and the region is cut out of it, with
                // data.Width as the row length of the float matrix.
                using (var data = img.GetData()) {
                    if (data.ValidManagedBitmap) {
                        imgBitmap = GraphicsTools.GetBitmapPart(data.Bitmap, rect);
                    } else if (data.ValidUnmanaged && data.Format == PixelFormats.Gray32Float) {
                        imgBitmap = GraphicsTools.FloatMatrixToBitmapIndexed(data.Data, data.Width,
                            new IntRect(rect.X, rect.Y, rect.Width, rect.Height),
                            cRangeMin, cRangeMax, GraphicsTools.PaletteItemsToBitmapPalette(img.PaletteItems));
                    }
                }
            }

            img.Dispose();
            return imgBitmap;
        }


        public abstract ChannelImage GetChannelImage();


        /// <summary>
        /// Renders a thumbnail roughly 128 pixels on a side while keeping the aspect ratio.
        /// </summary>
        protected BitmapSource ProduceThumb()
        {
            var img = GetChannelImage();
            if (img == null)
                return null;

            BitmapSource bmp = null;
            ImageData data = null;

            // Step is the square root of the area ratio to 128x128, at least 1: a 1024x1024 image
            // gives sqrt(64) = 8, a 100x100 image gives 1.
            var sampling = Math.Max(1, (int) Math.Sqrt(img.Width * img.Height / (128.0 * 128.0)));
            // Images without sampling support are read at full resolution and scaled below by the
            // same step.
            data = img.GetData(img.SupportsSampling ? sampling : 0);
            if (data == null) {
                img.Dispose();
                return null;
            }

            if (data.ValidManagedBitmap) {
                bmp = data.Bitmap;
            } else if (data.ValidUnmanaged && data.Format == PixelFormats.Gray32Float) {
                bmp = GraphicsTools.FloatMatrixToBitmapIndexed(data.Data, data.Width,
                    new IntRect(0, 0, data.Width, data.Height),
                    img.ColorRangeMin, img.ColorRangeMax,
                    GraphicsTools.PaletteItemsToBitmapPalette(img.PaletteItems));
            }

            if (bmp != null && !img.SupportsSampling) {
                // check if we need to do sampling
                bmp = new TransformedBitmap(bmp, new ScaleTransform(1.0 / sampling, 1.0 / sampling));
            }

            data.Dispose();
            img.Dispose();

            // Frozen so the bitmap can be shared across threads and held after the data is
            // disposed.
            bmp?.Freeze();
            return bmp;
        }
    }
}
