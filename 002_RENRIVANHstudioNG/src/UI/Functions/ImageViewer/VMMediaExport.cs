using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Models.MediaExporter;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.ImageViewer
{
    /// <summary>
    /// Base of exporting frames of the image viewer: which frames, and how each frame is drawn,
    /// in colour, in gray, its fluorescence, or as the frame view shows it.
    /// </summary>
    public abstract class VMMediaExport : VMView
    {
        protected VMImageView mImageView;
        protected IEnumerable<VMImageViewFrame> mAllFrames;
        protected VMImageViewFrameView mFrameView3D;
        protected IUIServices mUIServices;
        protected MediaExporter mMediaExporter;
        protected int mInitialSelectedFrameIndex;

        /// <summary>
        /// The next frame the frame view is moved to when it draws the export.
        /// </summary>
        protected int mEncodeFrameIndex;

        /// <summary>
        /// With the fluorescence image chosen, frames without fluorescence are left out.
        /// </summary>
        public int NumIncludedframes => Is2DFlsImageSelected ? mAllFrames.Count(f => f.Model.Frame.HasFluorescence) : mAllFrames.Count();

        public bool HasFlsFrames => mImageView.SelectedFrames.Any(f => f.Model.Frame.HasFluorescence);

        BitmapSource mThumbnail2D, mThumbnailGray2D, mThumbnailFls2D, mThumbnail3D;
        public BitmapSource Thumbnail2D { get => mThumbnail2D; set => SetProperty(ref mThumbnail2D, value); }
        public BitmapSource ThumbnailGray2D { get => mThumbnailGray2D; set => SetProperty(ref mThumbnailGray2D, value); }
        public BitmapSource ThumbnailFls2D { get => mThumbnailFls2D; set => SetProperty(ref mThumbnailFls2D, value); }
        public BitmapSource Thumbnail3D { get => mThumbnail3D; set => SetProperty(ref mThumbnail3D, value); }

        bool mIs2DImageSelected = true;
        public bool Is2DImageSelected { get => mIs2DImageSelected; set => SetProperty(ref mIs2DImageSelected, value); }

        bool mIs2DGrayImageSelected;
        public bool Is2DGrayImageSelected { get => mIs2DGrayImageSelected; set => SetProperty(ref mIs2DGrayImageSelected, value); }

        bool mIs2DFlsImageSelected;
        public virtual bool Is2DFlsImageSelected
        {
            get => mIs2DFlsImageSelected;
            set
            {
                if (SetProperty(ref mIs2DFlsImageSelected, value))
                {
                    NotifyPropertyChanged(nameof(NumIncludedframes));
                }
            }
        }

        bool mIs3DImageViewSelected;
        public bool Is3DImageViewSelected { get => mIs3DImageViewSelected; set => SetProperty(ref mIs3DImageViewSelected, value); }

        /// <summary>
        /// Draws one frame as chosen. The frame view is moved to the next frame of the export and
        /// drawn from there.
        /// </summary>
        protected BitmapSource ExporterGetFrame(ModelFrame frame)
        {
            var viewFrame = mAllFrames.FirstOrDefault(f => f.Model.Frame == frame);
            if (viewFrame == null)
            {
                return null;
            }
            if (Is3DImageViewSelected)
            {
                mImageView.SelectedFrameIndex = mImageView.Frames.IndexOf(viewFrame);
                mEncodeFrameIndex++;
                return mFrameView3D.GetBitmapSource();
            }
            if (Is2DFlsImageSelected)
            {
                return frame.HasFluorescence ? frame.GetFlsImage(false, false) : null;
            }
            if (Is2DGrayImageSelected)
            {
                using (var channel = frame.Channels[0].GetChannelImage())
                {
                    return viewFrame.Render(channel.MinValue, channel.MaxValue, BitmapPalettes.Gray256);
                }
            }
            var coloring = viewFrame.Coloring;
            return viewFrame.Render(coloring.ColorRangeMin, coloring.ColorRangeMax, coloring.Palette);
        }
    }
}
