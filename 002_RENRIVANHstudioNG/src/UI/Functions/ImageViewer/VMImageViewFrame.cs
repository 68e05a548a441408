using System;
using System.Windows.Media.Imaging;
using RENRIVAN.Capture.UI.ImageViewers;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.ImageProcessing;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.ImageViewer
{
    /// <summary>
    /// One frame of the image viewer with its thumbnail, which is read when it first becomes
    /// visible.
    /// </summary>
    public class VMImageViewFrame : VMBase
    {
        public ExperimentFrame Model { get; }

        public VMImageViewPosition Position { get; }

        public Timepoint Timepoint { get; }

        public string TimeString { get; }

        bool mIncludeInExport = true;
        public bool IncludeInExport { get => mIncludeInExport; set => SetProperty(ref mIncludeInExport, value); }

        BitmapSource mThumb;
        public BitmapSource Thumb { get => mThumb; private set => SetProperty(ref mThumb, value); }

        PaletteColoring mColoring;
        /// <summary>
        /// The colour range and palette of the frame's first channel.
        /// </summary>
        public PaletteColoring Coloring
        {
            get
            {
                if (mColoring == null)
                {
                    using (var channel = Model.Frame.Channels[0].GetChannelImage())
                    {
                        mColoring = new PaletteColoring(channel.ColorRangeMin, channel.ColorRangeMax, channel.PaletteItems);
                    }
                }
                return mColoring;
            }
        }

        public VMImageViewFrame(ExperimentFrame frame, VMImageViewPosition position, Timepoint timepoint, string timeString)
        {
            Model = frame;
            Position = position;
            Timepoint = timepoint;
            TimeString = timeString;
        }

        /// <summary>
        /// The first channel drawn with the given colour range and palette.
        /// </summary>
        public BitmapSource Render(float min, float max, BitmapPalette palette)
        {
            using (var channel = Model.Frame.Channels[0].GetChannelImage())
            using (var data = channel.GetData())
            {
                return GraphicsTools.FloatMatrixToBitmapIndexed(data.Data, data.DataRowStridePixels, new IntRect(data.Rect), min, max, palette);
            }
        }

        public void PopulateThumb()
        {
            if (Thumb == null)
            {
                Thumb = Model.Frame.FirstChannel.GetThumbAsBitmap();
            }
        }

        /// <summary>
        /// The fluorescence channel and its data; the caller disposes both.
        /// </summary>
        public void GetFlsChannelImageAndData(out ChannelImage flsChannel, out ImageData flsData)
        {
            flsChannel = Model.Frame.Fluorescence.GetChannelImage();
            flsData = flsChannel.GetData();
        }
    }
}
