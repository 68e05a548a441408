/*
 * Shows the part of a frame's image that surrounds one cell, scaled to fit the panel and centred
 * in it, with an optional visualizer child drawn over the cell. CalculateImageCut finds the crop
 * rectangle from the cell's perimeter, adds a 20 pixel border and clamps it to the channel image.
 * Measure and arrange compute this rectangle only when it is empty, and arrange also derives the
 * scale and draw rectangle. OnRender then fetches and caches the cropped bitmap. Changes to Frame
 * or Cell reset both the rectangle and the bitmap, while changes to the colour settings reset only
 * the bitmap.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Controls;
using System.Windows.Media;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    ///     Simple widget that shows a cell image together with an object visualizer that
    ///     draws an outline of the cell. Useful for simplified demonstration of single 
    ///     cell feature selection.
    /// </summary>
    public class SingleCellImageViewer : System.Windows.Controls.Panel
    {
        public VMFrame Frame
        {
            get { return (VMFrame)GetValue(FrameProperty); }
            // Only calls SetValue when the new value differs; bindings and styles set the property
            // without this wrapper, so the check applies only to code that assigns Frame directly.
            set { if ((VMFrame)(GetValue(FrameProperty)) != value)
                    SetValue(FrameProperty, value);
            }
        }

        public VMCell Cell
        {
            get { return (VMCell)GetValue(CellProperty); }
            set { SetValue(CellProperty, value); }
        }

        public bool UseImageColorBounds
        {
            get { return (bool)GetValue(UseImageColorBoundsProperty); }
            set { SetValue(UseImageColorBoundsProperty, value); }
        }

        public bool UseImagePalette
        {
            get { return (bool)GetValue(UseImagePaletteProperty); }
            set { SetValue(UseImagePaletteProperty, value); }
        }

        public Style CellObjectVisualizerStyle
        {
            get { return (Style)GetValue(CellObjectVisualizerStyleProperty); }
            set { SetValue(CellObjectVisualizerStyleProperty, value); }
        }

        public SingleCellImageViewer()
        {
            // The visualizer can be arranged at a negative offset, and clipping keeps it and the
            // image inside the panel.
            ClipToBounds = true;
        }

        /// <summary>
        /// AffectsMeasure starts a new measure pass, and that pass recomputes the crop rectangle
        /// that OnPropertyChanged has just reset.
        /// </summary>
        public static readonly DependencyProperty FrameProperty =
                DependencyProperty.Register("Frame", typeof(VMFrame), typeof(SingleCellImageViewer),
                        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));
        
        public static readonly DependencyProperty CellProperty =
                DependencyProperty.Register("Cell", typeof(VMCell), typeof(SingleCellImageViewer),
                        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// Changing this clears the cached bitmap in OnPropertyChanged, and AffectsRender makes
        /// OnRender fetch it again.
        /// </summary>
        public static readonly DependencyProperty UseImageColorBoundsProperty =
                DependencyProperty.Register("UseImageColorBounds", typeof(bool), typeof(SingleCellImageViewer),
                        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty UseImagePaletteProperty =
                DependencyProperty.Register("UseImagePalette", typeof(bool), typeof(SingleCellImageViewer),
                        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Has no layout metadata, so a change only adds, removes or restyles the visualizer
        /// through OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty CellObjectVisualizerStyleProperty = 
                DependencyProperty.Register("CellObjectVisualizerStyle", typeof(Style), typeof(SingleCellImageViewer));

        private ImageObjectVisualizer mCellVisualizer;

        /// <summary>
        /// Ratio of panel units to image pixels, set in ArrangeOverride and passed to the
        /// visualizer; it is 1 until the first arrange.
        /// </summary>
        private double mImageScale = 1;
        /// <summary>
        /// Cached cropped bitmap; null means OnRender must fetch it again.
        /// </summary>
        private BitmapSource mImageSource;
        /// <summary>
        /// A default Int32Rect counts as empty and means the crop has not been computed yet.
        /// </summary>
        private Int32Rect mImageCutRect;
        /// <summary>
        /// Where the scaled crop is drawn in panel coordinates, centred within the arrange bounds.
        /// </summary>
        private Rect mImageDrawRect;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == FrameProperty || e.Property == CellProperty)
            {
                // The crop and the bitmap depend on the cell and frame, so both are reset; the
                // visualizer is then rebuilt or removed for the new pair.
                mImageCutRect = new Int32Rect();
                mImageSource = null;
                AddRemoveVisualizer();
            }
            else if (e.Property == UseImageColorBoundsProperty || e.Property == UseImagePaletteProperty)
                mImageSource = null;
            else if (e.Property == CellObjectVisualizerStyleProperty)
                AddRemoveVisualizer();
            
        }

        protected override Size MeasureOverride(Size constraint)
        {
            CalculateImageCut();

            if (!mImageCutRect.IsEmpty)
            {
                // Asks for the crop's pixel size, capped to the constraint; for example a 140x100
                // crop under a 120-wide constraint measures as 120x100.
                Size size = new Size(mImageCutRect.Width, mImageCutRect.Height);
                if (constraint.Width < size.Width)
                    size.Width = constraint.Width;
                if (constraint.Height < size.Height)
                    size.Height = constraint.Height;

                return size;
            }

            return base.MeasureOverride(constraint);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            CalculateImageCut();

            if (!mImageCutRect.IsEmpty)
            {
                double imgWidth = mImageCutRect.Width;
                double imgHeight = mImageCutRect.Height;
                double availWidth = arrangeBounds.Width;
                double availHeight = arrangeBounds.Height;

                // Comparing cross products picks the smaller of the two fit ratios without
                // dividing first. For example, a 140x100 crop in 280x100 gives 14000 against
                // 28000, so the scale is 100/100 = 1.
                mImageScale = availHeight * imgWidth > availWidth * imgHeight ? availWidth / imgWidth : availHeight / imgHeight;

                mImageDrawRect = new Rect(0, 0, imgWidth * mImageScale, imgHeight * mImageScale);
                if (arrangeBounds.Width > mImageDrawRect.Width)
                    mImageDrawRect.X = (arrangeBounds.Width - mImageDrawRect.Width) / 2;
                if (availHeight > mImageDrawRect.Height)
                    mImageDrawRect.Y = (arrangeBounds.Height - mImageDrawRect.Height) / 2;

                if (mCellVisualizer != null)
                {
                    mCellVisualizer.HandleScaleChanged(mImageScale);
                    // Places the visualizer's zero-size origin where image pixel (0,0) would fall,
                    // so that cell coordinates line up with the cropped image. With a crop X of
                    // 50, scale 1 and draw X of 70, the origin lands at 20.
                    mCellVisualizer.Arrange(new Rect(new Point(-mImageCutRect.X * mImageScale + mImageDrawRect.X, -mImageCutRect.Y * mImageScale + mImageDrawRect.Y),
                            new Size(0, 0)));
                }
            }

            return arrangeBounds;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (mImageCutRect.IsEmpty)
                return;

            if (mImageSource == null)
            {
                // A non-empty crop exists only after CalculateImageCut has seen a non-null Frame,
                // which is why Frame is not checked here.
                mImageSource = Frame.Model.Holographic.GetImagePartAsBitmap(mImageCutRect, UseImageColorBounds);
                if (mImageSource == null)
                    return;
            }

            drawingContext.DrawImage(mImageSource, mImageDrawRect);
        }

        private void CalculateImageCut()
        {
            if (Frame == null || Cell == null)
                return;

            if (mImageCutRect.IsEmpty)
            {
                int border = 20;

                int cutX = int.MaxValue;
                int cutY = int.MaxValue;
                int cutXMax = int.MinValue;
                int cutYMax = int.MinValue;
                
                int[] perimeter = Cell.Model.Perimeter;
                // Perimeter holds x,y pairs in sequence; stopping at Length - 1 skips a trailing
                // value that has no partner.
                for (int i = 0; i < perimeter.Length - 1; i += 2)
                {
                    if (perimeter[i] < cutX)
                        cutX = perimeter[i];
                    if (perimeter[i] > cutXMax)
                        cutXMax = perimeter[i];

                    if (perimeter[i + 1] < cutY)
                        cutY = perimeter[i + 1];
                    if (perimeter[i + 1] > cutYMax)
                        cutYMax = perimeter[i + 1];
                }

                int cutWidth = cutXMax - cutX;
                int cutHeight = cutYMax - cutY;

                // Adds the border on every side. For example, x from 10 to 60 gives a width of 50,
                // which becomes cutX -10 and width 90, and clamping then turns that into cutX 0
                // and width 80.
                cutX -= border;
                cutWidth += border * 2;
                cutY -= border;
                cutHeight += border * 2;

                ChannelImage image = Frame.Model.Holographic.GetChannelImage();

                // Without a channel image the rectangle is left unclamped.
                if (image != null)
                {
                    if (cutX < 0)
                    {
                        cutWidth -= -cutX;
                        cutX = 0;
                    }
                    if (cutX + cutWidth > image.Width)
                        cutWidth = image.Width - cutX;

                    if (cutY < 0)
                    {
                        cutHeight -= -cutY;
                        cutY = 0;
                    }
                    if (cutY + cutHeight > image.Height)
                        cutHeight = image.Height - cutY;
                }

                mImageCutRect = new Int32Rect(cutX, cutY, cutWidth, cutHeight);
            }
        }

        /// <summary>
        /// The visualizer exists only while Frame, Cell and a style are all set. Its DataContext,
        /// style and scale are reapplied on every call.
        /// </summary>
        private void AddRemoveVisualizer()
        {
            if (Frame == null || Cell == null || CellObjectVisualizerStyle == null)
            {
                if (mCellVisualizer != null)
                {
                    Children.Remove(mCellVisualizer);
                    mCellVisualizer = null;
                }
            }
            else
            {
                if (mCellVisualizer == null)
                {
                    mCellVisualizer = new ImageObjectVisualizer();
                    mCellVisualizer.DataContext = Cell;

                    // As a child of the panel, the visualizer is laid out by ArrangeOverride,
                    // which updates its scale and position.
                    Children.Add(mCellVisualizer);
                }

                mCellVisualizer.DataContext = Cell;
                mCellVisualizer.Style = CellObjectVisualizerStyle;
                // Passes the scale from the most recent arrange, or 1 if no arrange has happened
                // yet.
                mCellVisualizer.HandleScaleChanged(mImageScale);
            }
        }
    }
}
