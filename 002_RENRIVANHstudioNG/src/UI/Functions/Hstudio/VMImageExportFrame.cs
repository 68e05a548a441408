/*
 * Keeps a small preview of a ModelFrame's first channel, along with the palette and color range
 * used to draw it. The constructor rejects frames without channels, loads the preview and
 * subscribes to the model's FrameChanged event. Dispose releases the preview data and
 * unsubscribes. Thumb builds its bitmap on every read, so the coloring setters and SetColoring
 * raise a "Thumb" notification to make bound views fetch it again. A reconstruction change reloads
 * only the pixels and keeps the current coloring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.ImageProcessing;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMImageExportFrame : VMFrame, IDisposable
    {
        /// <summary>
        /// Owned by this object: LoadFrame disposes the previous data before replacing it, and
        /// Dispose frees it.
        /// </summary>
        private ImageData mThumbData = null;
        private List<PaletteItem> mPaletteItems;
        private float mColorRangeMax = 0.0f;
        private float mColorRangeMin = 0.0f;
        private int mTimeIndex;
        private bool mIsActive;

        public RotationOffsetZoom ViewPerspective { get; set; }

        /// <summary>
        /// The setter notifies "Thumb" rather than "PaletteItems", because the rendered preview is
        /// what depends on the palette.
        /// </summary>
        public List<PaletteItem> PaletteItems
        {
            get { return mPaletteItems; }
            set
            {
                mPaletteItems = value;
                NotifyPropertyChanged("Thumb");
            }
        }
        public BitmapPalette Palette
        {
            get
            {
                // Converted again from PaletteItems on every read, so it always matches the
                // current list.
                return GraphicsTools.PaletteItemsToBitmapPalette(PaletteItems);
            }
        }
        public float ColorRangeMax
        {
            get { return mColorRangeMax; }
            set
            {
                mColorRangeMax = value;
                NotifyPropertyChanged("Thumb");
            }
        }
        public float ColorRangeMin
        {
            get { return mColorRangeMin; }
            set
            {
                mColorRangeMin = value;
                NotifyPropertyChanged("Thumb");
            }
        }

        public BitmapSource Thumb
        {
            // Stored managed bitmaps are returned as they are. Gray32Float data is mapped through
            // ColorRangeMin..ColorRangeMax and Palette into a new indexed bitmap on each read. Any
            // other state yields null.
            get
            {
                if (mThumbData != null)
                {
                    if (mThumbData.ValidManagedBitmap)
                    {
                        return mThumbData.Bitmap;
                    }
                    else if (mThumbData.ValidUnmanaged && (mThumbData.Format == PixelFormats.Gray32Float))
                    {
                        return GraphicsTools.FloatMatrixToBitmapIndexed(mThumbData.Data, mThumbData.DataRowStridePixels, new IntRect(mThumbData.Rect), ColorRangeMin, ColorRangeMax, Palette);

                    }
                    else
                    {
                        return null;
                    }
                }
                else
                    return null;
            }
        }
        public int TimeIndex
        {
            get
            {
                return mTimeIndex;
            }
            set
            {
                mTimeIndex = value;
                NotifyPropertyChanged("TimeIndex");
            }
        }
        public string TooltipText
        {
            get
            {
                return "Frame " + Number + "\nGroup: " + Group.Name + "\nProject: " + Group.Project.Name;
            }
        }
        public bool IsActive
        {
            get
            {
                return mIsActive;
            }
            set
            {
                mIsActive = value;
                NotifyPropertyChanged("IsActive");
            }
        }

        public VMImageExportFrame(ModelFrame model) : base(model)
        {

            ViewPerspective = new RotationOffsetZoom { Xrotation = 40, Zoom = -0.3f };

            // Checked before LoadFrame and before the event subscription, so a rejected model
            // never gets a handler attached.
            if (!model.HasChannels)
            {
                throw new ArgumentException("Cannot handle frames without any channels");
            }

            LoadFrame();

            Model.FrameChanged += Model_FrameChanged;
        }

        public void Dispose()
        {
            base.Dispose();

            if (mThumbData != null)
                mThumbData.Dispose();
            mThumbData = null;

            Model.FrameChanged -= Model_FrameChanged;
        }

        public void SetColoring(List<PaletteItem> paletteItems, float colorRangeMin, float colorRangeMax)
        {
            // Builds new items from RGB and position only, so later edits to the caller's list do
            // not affect this frame. The fields are set directly so that a single "Thumb"
            // notification replaces three.
            mPaletteItems = new List<PaletteItem>();
            foreach (var p in paletteItems)
            {
                mPaletteItems.Add(new PaletteItem(Color.FromRgb(p.R, p.G, p.B), p.Position));
            }
            mColorRangeMin = colorRangeMin;
            mColorRangeMax = colorRangeMax;

            NotifyPropertyChanged("Thumb");
        }

        /// <summary>
        /// With onlyReloadThumb true, the palette and range already in use are kept; otherwise they
        /// are taken from the channel image.
        /// </summary>
        private void LoadFrame(bool onlyReloadThumb = false)
        {
            if (mThumbData != null)
                mThumbData.Dispose();
            mThumbData = null;

            if (Model.HasChannels)
            {
                // Only the first channel is used for the preview.
                var frameChannel = Model.Channels.First();
                var image = frameChannel.GetChannelImage();
                if (image != null)
                {
                    if (!onlyReloadThumb)
                    {
                        mColorRangeMin = image.ColorRangeMin;
                        mColorRangeMax = image.ColorRangeMax;
                        mPaletteItems = image.PaletteItems;
                    }

                    if (image.Format == ChannelImage.Formats.Float)
                    {
                        if (image.SupportsSampling)
                        {
                            // Get sampled data
                            var targetPixels = 16384;
                            // The factor is chosen so the sampled image has about targetPixels
                            // pixels. For example, 1024x1024 gives 1048576/16384 = 64, whose
                            // square root is 8, so the result is about 128x128. Small images clamp
                            // to a factor of 1.
                            var samplingFactor = Math.Max(1, (int) Math.Sqrt((image.Width * image.Height) / (double) targetPixels));
                            mThumbData = image.GetData(samplingFactor);
                        }
                        else
                        {
                            var targetPixels = 4096;
                            // Without native sampling, the full data is loaded and downsampled
                            // here toward a smaller target. For example, 1024x1024/4096 = 256,
                            // whose square root is 16, giving 64x64.
                            var samplingFactor = Math.Max(1, (int) Math.Sqrt((image.Width * image.Height) / (double) targetPixels));

                            var imageData = image.GetData();

                            var newSize = GraphicsTools.SampleImageSize(imageData.Width, imageData.Height, new IntRect(0, 0, imageData.Width, imageData.Height), samplingFactor);
                            // Allocates 4 bytes per Gray32Float pixel. The buffer is freed by the
                            // release callback handed to the ImageData below.
                            IntPtr sampledImagePtr = Marshal.AllocHGlobal((newSize.Area) * 4);

                            // The destination stride equals newSize.width, so the sampled rows are
                            // tightly packed.
                            GraphicsTools.SampleImage(imageData.Data, imageData.Width, imageData.Height, imageData.DataRowStridePixels, new IntRect(0, 0, imageData.Width, imageData.Height), sampledImagePtr, newSize.width, newSize.height, newSize.width, samplingFactor);
                            mThumbData = new ImageData(newSize.width, newSize.height, sampledImagePtr, newSize.width, PixelFormats.Gray32Float, () =>
                            {
                                Marshal.FreeHGlobal(sampledImagePtr);
                            });

                            // Only the sampled copy is kept; the full-resolution data is released
                            // at this point.
                            imageData.Dispose();


                        }
                    }
                    else
                    {
                        // Non-float channels use the channel's own thumbnail bitmap.
                        mThumbData = new ImageData(frameChannel.GetThumbAsBitmap());
                    }

                    // The channel image is released once the preview data has been taken from it.
                    image.Dispose();
                }
            }
        }

        private void Model_FrameChanged(ModelFrame frame, ModelFrame.FrameChange change, object arg)
        {
            // All other change kinds are ignored.
            if (change == ModelFrame.FrameChange.Reconstruction)
            {
                // Reloads the pixels but keeps the coloring the user set.
                LoadFrame(true);
                NotifyPropertyChanged("Thumb");
            }
        }
    }
}
