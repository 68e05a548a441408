/*
 * Shows a frame's holographic channel image as an indexed bitmap, places cell visualizers and one
 * image-object visualizer on a panel above it, and lets the user pan and zoom that panel with the
 * mouse. Dependency property changes all arrive in OnPropertyChanged, which routes them to
 * SetFrame, SetCellList, SetHighlightCell, SetImageObject or SetPanelOffset; frame and cell
 * updates made while the control is hidden are deferred until it becomes visible. Two pieces of
 * state are shared by the view: mImageScale, the fit-to-viewport factor set by ScaleToFit, and
 * mPanelTransformMatrix, the user's pan and zoom. Mouse handlers turn panel positions into image
 * pixels by dividing by mImageScale before passing them to the mouse commands. Cell visualizers
 * can be cached per ModelFrame and reused across cell-list changes; visualizers that are not
 * cached are unhooked and disposed when the list is replaced.
 */
using MahApps.Metro;
using MahApps.Metro.Controls;
using MahApps.Metro.IconPacks;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Controls;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.ImageProcessing;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for ViewControl2D.xaml
    /// </summary>
    public partial class ViewControl2D : UserControl
    {
        #region Dependency properties

        /// <summary>
        /// The frame to display.
        /// </summary>
        public static readonly DependencyProperty FrameProperty = DependencyProperty.Register("Frame", typeof(VMFrame), typeof(ViewControl2D));

        /// <summary>
        /// The setter skips SetValue when the same instance is assigned again. Bindings and
        /// animations call SetValue directly, so this guard only applies to code that assigns the
        /// property. Any real change reaches OnPropertyChanged, which redraws the image, or defers
        /// the redraw while the control is hidden.
        /// </summary>
        public VMFrame Frame
        {
            get 
            { 
                return (VMFrame)GetValue(FrameProperty); 
            }
            set 
            {
                VMFrame frame = (VMFrame)GetValue(FrameProperty);
                if (frame != value)
                    SetValue(FrameProperty, value); 
            }
        }

        /// <summary>
        /// Whether to use the image color bounds or scale to the actual data bounds.
        /// </summary>
        public static readonly DependencyProperty UseImageColorBoundsProperty = DependencyProperty.Register("UseImageColorBounds", typeof(bool), typeof(ViewControl2D));

        /// <summary>
        /// A change triggers the same redraw as a new Frame. When false, the bitmap spans the
        /// channel's MinValue..MaxValue; when true, it spans ColorRangeMin..ColorRangeMax.
        /// </summary>
        public bool UseImageColorBounds
        {
            get
            {
                return (bool)GetValue(UseImageColorBoundsProperty); 
            }
            set
            {
                SetValue(UseImageColorBoundsProperty, value);
            }
        }

        /// <summary>
        /// Whether to use the image palette items or to display it as is.
        /// </summary>
        public static readonly DependencyProperty UseImagePaletteProperty = DependencyProperty.Register("UseImagePalette", typeof(bool), typeof(ViewControl2D));
        
        /// <summary>
        /// A change triggers a redraw. When false, the bitmap uses the black-white palette; when
        /// true, it uses the channel's own palette items.
        /// </summary>
        public bool UseImagePalette
        {
            get { return (bool)GetValue(UseImagePaletteProperty); }
            set
            {
                SetValue(UseImagePaletteProperty, value);
            }
        }

        /// <summary>
        /// An image to overlay on the back image.
        /// </summary>
        public static readonly DependencyProperty OverlayImage0Property = DependencyProperty.Register("OverlayImage0", typeof(ImageSource), typeof(ViewControl2D));

        /// <summary>
        /// As with the other overlay images, the setter only calls SetValue when a different
        /// ImageSource instance is assigned.
        /// </summary>
        public ImageSource OverlayImage0
        {
            get
            {
                return (ImageSource)GetValue(OverlayImage0Property);
            }
            set
            {
                if ((ImageSource)GetValue(OverlayImage0Property) != value)
                    SetValue(OverlayImage0Property, value);
            }
        }

        /// <summary>
        /// Opacity of the overlay image specified in OverlayImage0.
        /// </summary>
        public static readonly DependencyProperty OverlayImage0OpacityProperty = DependencyProperty.Register("OverlayImage0Opacity", typeof(double), typeof(ViewControl2D));

        public double OverlayImage0Opacity
        {
            get
            {
                return (double)GetValue(OverlayImage0OpacityProperty);
            }
            set
            {
                SetValue(OverlayImage0OpacityProperty, value);
            }
        }

        /// <summary>
        /// Visibility of the overlay image specified in OverlayImage0.
        /// </summary>
        public static readonly DependencyProperty OverlayImage0VisibleProperty = DependencyProperty.Register("OverlayImage0Visible", typeof(bool), typeof(ViewControl2D));

        public bool OverlayImage0Visible
        {
            get
            {
                return (bool)GetValue(OverlayImage0VisibleProperty);
            }
            set
            {
                SetValue(OverlayImage0VisibleProperty, value);
            }
        }

        /// <summary>
        /// An image to overlay on the back image.
        /// </summary>
        public static readonly DependencyProperty OverlayImage1Property = DependencyProperty.Register("OverlayImage1", typeof(ImageSource), typeof(ViewControl2D));

        public ImageSource OverlayImage1
        {
            get
            {
                return (ImageSource)GetValue(OverlayImage1Property);
            }
            set
            {
                if ((ImageSource)GetValue(OverlayImage1Property) != value)
                    SetValue(OverlayImage1Property, value);
            }
        }

        /// <summary>
        /// Opacity of the overlay image specified in OverlayImage1.
        /// </summary>
        public static readonly DependencyProperty OverlayImage1OpacityProperty = DependencyProperty.Register("OverlayImage1Opacity", typeof(double), typeof(ViewControl2D));

        public double OverlayImage1Opacity
        {
            get
            {
                return (double)GetValue(OverlayImage1OpacityProperty);
            }
            set
            {
                SetValue(OverlayImage1OpacityProperty, value);
            }
        }

        /// <summary>
        /// Visibility of the overlay image specified in OverlayImage1.
        /// </summary>
        public static readonly DependencyProperty OverlayImage1VisibleProperty = DependencyProperty.Register("OverlayImage1Visible", typeof(bool), typeof(ViewControl2D));

        public bool OverlayImage1Visible
        {
            get
            {
                return (bool)GetValue(OverlayImage1VisibleProperty);
            }
            set
            {
                SetValue(OverlayImage1VisibleProperty, value);
            }
        }

        /// <summary>
        /// An image to overlay on the back image.
        /// </summary>
        public static readonly DependencyProperty OverlayImage2Property = DependencyProperty.Register("OverlayImage2", typeof(ImageSource), typeof(ViewControl2D));

        public ImageSource OverlayImage2
        {
            get
            {
                return (ImageSource)GetValue(OverlayImage2Property);
            }
            set
            {
                if ((ImageSource)GetValue(OverlayImage2Property) != value)
                    SetValue(OverlayImage2Property, value);
            }
        }

        /// <summary>
        /// Opacity of the overlay image specified in OverlayImage2.
        /// </summary>
        public static readonly DependencyProperty OverlayImage2OpacityProperty = DependencyProperty.Register("OverlayImage2Opacity", typeof(double), typeof(ViewControl2D));

        public double OverlayImage2Opacity
        {
            get
            {
                return (double)GetValue(OverlayImage2OpacityProperty);
            }
            set
            {
                SetValue(OverlayImage2OpacityProperty, value);
            }
        }

        /// <summary>
        /// Visibility of the overlay image specified in OverlayImage2.
        /// </summary>
        public static readonly DependencyProperty OverlayImage2VisibleProperty = DependencyProperty.Register("OverlayImage2Visible", typeof(bool), typeof(ViewControl2D));

        public bool OverlayImage2Visible
        {
            get
            {
                return (bool)GetValue(OverlayImage2VisibleProperty);
            }
            set
            {
                SetValue(OverlayImage2VisibleProperty, value);
            }
        }

        /// <summary>
        /// An image to overlay on the back image.
        /// </summary>
        public static readonly DependencyProperty OverlayImage3Property = DependencyProperty.Register("OverlayImage3", typeof(ImageSource), typeof(ViewControl2D));

        public ImageSource OverlayImage3
        {
            get
            {
                return (ImageSource)GetValue(OverlayImage3Property);
            }
            set
            {
                if ((ImageSource)GetValue(OverlayImage3Property) != value)
                    SetValue(OverlayImage3Property, value);
            }
        }

        /// <summary>
        /// Opacity of the overlay image specified in OverlayImage3.
        /// </summary>
        public static readonly DependencyProperty OverlayImage3OpacityProperty = DependencyProperty.Register("OverlayImage3Opacity", typeof(double), typeof(ViewControl2D));

        public double OverlayImage3Opacity
        {
            get
            {
                return (double)GetValue(OverlayImage3OpacityProperty);
            }
            set
            {
                SetValue(OverlayImage3OpacityProperty, value);
            }
        }

        /// <summary>
        /// Visibility of the overlay image specified in OverlayImage3.
        /// </summary>
        public static readonly DependencyProperty OverlayImage3VisibleProperty = DependencyProperty.Register("OverlayImage3Visible", typeof(bool), typeof(ViewControl2D));

        public bool OverlayImage3Visible
        {
            get
            {
                return (bool)GetValue(OverlayImage3VisibleProperty);
            }
            set
            {
                SetValue(OverlayImage3VisibleProperty, value);
            }
        }

        /// <summary>
        /// Whether to allow pan / zoom per dragging and mouse-wheel.
        /// </summary>
        public static readonly DependencyProperty PanZoomAllowedProperty = DependencyProperty.Register("PanZoomAllowed", typeof(bool), typeof(ViewControl2D), new PropertyMetadata(true));

        /// <summary>
        /// Defaults to true. When false, a left drag never starts panning and the wheel does not
        /// zoom, but the click, move and wheel commands still fire.
        /// </summary>
        public bool PanZoomAllowed
        {
            get
            {
                return (bool)GetValue(PanZoomAllowedProperty);
            }
            set
            {
                SetValue(PanZoomAllowedProperty, value);
            }
        }

        /// <summary>
        /// A list of cells to display on the image.
        /// </summary>
        public static readonly DependencyProperty CellsProperty = DependencyProperty.Register("Cells", typeof(IEnumerable<VMCell>), typeof(ViewControl2D));

        /// <summary>
        /// A new value rebuilds all cell visualizers through SetCellList, or sets a deferred flag
        /// while the control is hidden. The sequence is enumerated several times there, so it must
        /// give the same items on each pass.
        /// </summary>
        public IEnumerable<VMCell> Cells
        {
            get
            {
                return (IEnumerable<VMCell>)GetValue(CellsProperty);
            }
            set
            {
                SetValue(CellsProperty, value);
            }
        }

        /// <summary>
        /// The cell object that the mouse hovers over. null if not hovering.
        /// </summary>
        public static readonly DependencyProperty HoverCellProperty = DependencyProperty.Register("HoverCell", typeof(VMCell), typeof(ViewControl2D));

        /// <summary>
        /// Written by OnVisualizerHoverChanged from the first active visualizer whose Hover is
        /// true. Each mouse command receives the current value as its last argument.
        /// </summary>
        public VMCell HoverCell
        {
            get
            {
                return (VMCell)GetValue(HoverCellProperty);
            }
            set
            {
                SetValue(HoverCellProperty, value);
            }
        }

        /// <summary>
        /// The cell to highlight.
        /// </summary>
        public static readonly DependencyProperty HighlightedCellProperty = DependencyProperty.Register("HighlightedCell", typeof(VMCell), typeof(ViewControl2D));

        /// <summary>
        /// Only a real change reaches SetHighlightCell. Assigning the same cell again therefore
        /// does not replay the pan and cross animation, and assigning null does nothing visible.
        /// </summary>
        public VMCell HighlightedCell
        {
            get
            {
                return (VMCell)GetValue(HighlightedCellProperty);
            }
            set
            {
                if ((VMCell)GetValue(HighlightedCellProperty) != value)
                    SetValue(HighlightedCellProperty, value);
            }
        }
        
        /// <summary>
        /// The style to apply to new cell visualizers.
        /// </summary>
        public Style CellObjectVisualizerStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Whether or not cell object visualizers should be cached between updates.
        /// Cache can be cleared using <code>ClearCachedVisualizers()</code>.
        /// </summary>
        public static readonly DependencyProperty CacheCellObjectVisualizersProperty = DependencyProperty.Register("CacheCellObjectVisualizers", typeof(bool), typeof(ViewControl2D), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to false. Switching it off disposes every cached visualizer at once through
        /// OnPropertyChanged.
        /// </summary>
        public bool CacheCellObjectVisualizers
        {
            get
            {
                return (bool)GetValue(CacheCellObjectVisualizersProperty);
            }
            set
            {
                SetValue(CacheCellObjectVisualizersProperty, value);
            }
        }

        /// <summary>
        /// An object to visualize on top of the image. Visualization depends on ImageObjectVisualizerStyle.
        /// </summary>
        public static readonly DependencyProperty ImageObjectProperty = DependencyProperty.Register("ImageObject", typeof(object), typeof(ViewControl2D));

        /// <summary>
        /// Each change disposes and recreates the image-object visualizer. SetFrame also recreates
        /// it after every redraw, so it picks up the current mImageScale.
        /// </summary>
        public object ImageObject
        {
            get
            {
                return (object)GetValue(ImageObjectProperty);
            }
            set
            {
                SetValue(ImageObjectProperty, value);
            }
        }
        
        /// <summary>
        /// The style to apply to the image object visualizer.
        /// </summary>
        public Style ImageObjectVisualizerStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Command for mouse click events. The args are the image coordinates and the VMCell object
        /// the mouse is hovering over currently (or null if it is not hovering over a VMCell).
        /// Args: bool isRightButton, Point pos, VMCell cell
        /// </summary>
        public static readonly DependencyProperty MouseClickCommandProperty = DependencyProperty.Register("MouseClickCommand", typeof(ICommand), typeof(ViewControl2D));

        /// <summary>
        /// CanExecute is called with null, not with the arguments. Execute receives an object array
        /// {bool isRightButton, Point imagePos, VMCell hoverCell}.
        /// </summary>
        public ICommand MouseClickCommand
        {
            get
            {
                return (ICommand)GetValue(MouseClickCommandProperty);
            }
            set
            {
                SetValue(MouseClickCommandProperty, value);
            }
        }

        /// <summary>
        /// Command for mouse wheel events. The args are the image coordinates and the VMCell object
        /// the mouse is hovering over currently (or null if it is not hovering over a VMCell).
        /// Args: Point pos, int delta, VMCell cell
        /// </summary>
        public static readonly DependencyProperty MouseWheelCommandProperty = DependencyProperty.Register("MouseWheelCommand", typeof(ICommand), typeof(ViewControl2D));

        public ICommand MouseWheelCommand
        {
            get
            {
                return (ICommand)GetValue(MouseWheelCommandProperty);
            }
            set
            {
                SetValue(MouseWheelCommandProperty, value);
            }
        }

        /// <summary>
        /// Command for mouse move events. The args are the image coordinates and the VMCell object
        /// the mouse is hovering over currently (or null if it is not hovering over a VMCell).
        /// Args: Point pos, VMCell cell
        /// </summary>
        public static readonly DependencyProperty MouseMoveCommandProperty = DependencyProperty.Register("MouseMoveCommand", typeof(ICommand), typeof(ViewControl2D));

        public ICommand MouseMoveCommand
        {
            get
            {
                return (ICommand)GetValue(MouseMoveCommandProperty);
            }
            set
            {
                SetValue(MouseMoveCommandProperty, value);
            }
        }
        
        /// <summary>
        /// The offset of the panel with the images on it.
        /// </summary>
        public static readonly DependencyProperty PanelOffsetProperty = DependencyProperty.Register("PanelOffset", typeof(Point), typeof(ViewControl2D));

        /// <summary>
        /// Each new value overwrites only the translation part of the pan/zoom matrix and keeps the
        /// zoom. SetHighlightCell animates this property to scroll a cell into view.
        /// </summary>
        public Point PanelOffset
        {
            get
            {
                return (Point)GetValue(PanelOffsetProperty);
            }
            set
            {
                SetValue(PanelOffsetProperty, value);
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// The frame that is actually drawn. It can lag behind Frame while the control is hidden,
        /// and it is null when the frame has no usable image. Its model's FrameChanged event is
        /// subscribed only while it is stored here.
        /// </summary>
        private VMFrame mFrame;
        /// <summary>
        /// Factor from image pixels to panel units, set by ScaleToFit. It stays at the default 0
        /// until ScaleToFit has run with an image present.
        /// </summary>
        private double mImageScale;
        /// <summary>
        /// The user's pan and zoom. It is a struct, so every edit must be copied into
        /// mPanelTransform through ApplyPanelTransform before it shows. The default value is
        /// identity, so M11 is 1 until the user zooms.
        /// </summary>
        private Matrix mPanelTransformMatrix;
        private ImageObjectVisualizer mHoverCellVisualizer;
        /// <summary>
        /// The last mouse position while the left button is down, in the untransformed parent
        /// space. It is null when no left press is in progress.
        /// </summary>
        private Point? mDragPoint;
        /// <summary>
        /// Becomes true once the mouse has moved more than 5 units with the left button held. While
        /// true, button-up events are treated as the end of a pan rather than as clicks.
        /// </summary>
        private bool mDragging;
        /// <summary>
        /// The highlight cross currently on the panel, if any. At most one exists at a time.
        /// </summary>
        private FadingCrossAnimation mHighlightCellAnimation;
        private ImageObjectVisualizer mImageObjectVisualizer;
        /// <summary>
        /// Set while the control is hidden, so that Cells is applied when it becomes visible.
        /// </summary>
        private bool mDeferredSetCellList;
        /// <summary>
        /// Set while the control is hidden, so that Frame or its display settings are applied when
        /// it becomes visible.
        /// </summary>
        private bool mDeferredSetFrame;
        /// <summary>
        /// Installed as mInnerGrid's RenderTransform, so the image and all visualizers pan and zoom
        /// together.
        /// </summary>
        private MatrixTransform mPanelTransform = new MatrixTransform();
        /// <summary>
        /// The visualizers currently in mPanel.Children for the current Cells, in list order.
        /// </summary>
        private List<ImageObjectVisualizer> mCellVisualizers = new List<ImageObjectVisualizer>();
        /// <summary>
        /// Cached visualizers grouped by the ModelFrame their cell belongs to. An entry can be
        /// shown and cached at the same time, in which case it is also in mCellVisualizers.
        /// </summary>
        private Dictionary<ModelFrame, List<ImageObjectVisualizer>> mCachedVisualizers = new Dictionary<ModelFrame, List<ImageObjectVisualizer>>();

        #endregion

        public ViewControl2D()
        {
            InitializeComponent();

            // In the designer only the XAML is loaded. No transform, behaviors or drag handlers
            // are attached.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            mInnerGrid.RenderTransform = mPanelTransform;
            new ViewControl2DViewBehaviors().Attach(this);

            // While something is dragged over the image border, show an image adorner only for
            // frame-list drags. The flag passed is whether more than one frame is being dragged;
            // other data gets no adorner.
            brdImages.DragBorderEnter += args =>
            {
                DragAdorner adorner = null;
                if (args.Data.GetDataPresent("VMFrameListFrames"))
                {
                    ImageSource image = ((DataObject)args.Data).GetImage();
                    var frames = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
                    adorner = DragAdorner.CreateImagesDragAdorner(brdImages, image, frames.Count > 1);
                }
                return adorner;
            };

            // A completed frame-list drop shows the first dropped frame. Assigning Frame runs the
            // normal redraw path; an empty list changes nothing.
            brdImages.DragBorderComplete += (args, complete) =>
            {
                if (complete && args.Data.GetDataPresent("VMFrameListFrames"))
                {
                    var frames = args.Data.GetData("VMFrameListFrames") as List<VMFrameListFrame>;
                    if (frames.Count > 0)
                        Frame = frames[0];
                }
            };

            // Cached visualizers are not kept across unloads, so they are disposed whenever the
            // control leaves the tree.
            this.Unloaded += (s, e) => ClearCachedVisualizers();
        }
        
        /// <summary>
        /// A new RelayCommand is built on each read. It is enabled only while a frame is actually
        /// drawn.
        /// </summary>
        public ICommand CenterViewCommand
        {
            get
            {
                return new RelayCommand(parameter => CenterView(), parameter => (mFrame != null), "Center", new BitmapImage(new Uri(@"pack://application:,,,/Resources/Images/Hstudio/center.ico")), "Center the view");
            }
        }

        /// <summary>
        /// Renders the current view with GetImage and writes it to a file. If GetImage gives
        /// nothing or the dialog returns null, nothing is saved.
        /// </summary>
        public ICommand SaveAsImageCommand
        {
            get
            {
                return new RelayCommand(parameter =>
                {
                    var image = GetImage();
                    if (image != null)
                    {
                        var saveAs = ImageFileHandling.ShowSaveImageDialog("Cell view");
                        if (saveAs != null)
                        {
                            ImageFileHandling.SaveBitmapAsImage(saveAs, image);
                        }
                    }
                }, parameter => (mFrame != null), "Save", Icons.Icon(PackIconMaterialKind.ContentSave), "Save view as an image file");
            }
        }

        /// <summary>
        /// Refits the image to the viewport and discards any pan and zoom.
        /// </summary>
        public void CenterView()
        {
            this.ScaleToFit();
        }

        /// <summary>
        /// The highlight cross is removed first, so it cannot appear in the captured image. The
        /// image is then rendered through a VisualBrush at the size of mInnerGrid's descendant
        /// bounds, at 96 dpi.
        /// </summary>
        public BitmapSource GetImage()
        {
            if (mHighlightCellAnimation != null)
            {
                mPanel.DeleteVisual(mHighlightCellAnimation);
                mHighlightCellAnimation = null;
            }

            //get size
            Rect contentBoundingRect = VisualTreeHelper.GetDescendantBounds(this.mInnerGrid);
            //render
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)contentBoundingRect.Width, (int)contentBoundingRect.Height, 96, 96, PixelFormats.Pbgra32);
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                VisualBrush vb = new VisualBrush(this.mInnerGrid);
                dc.DrawRectangle(vb, null, new Rect(new Point(), contentBoundingRect.Size));
            }
            rtb.Render(dv);
            return rtb;
        }
        
        /// <summary>
        /// Single dispatch point for all property changes. Frame and cell changes are applied only
        /// while visible, to avoid building bitmaps and visualizers for a hidden view.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == FrameProperty || e.Property == UseImageColorBoundsProperty || e.Property == UseImagePaletteProperty)
            {
                if (IsVisible)
                    SetFrame(Frame);
                else
                    mDeferredSetFrame = true;
            }
            else if (e.Property == PanelOffsetProperty)
            {
                SetPanelOffset(PanelOffset);
            }
            else if (e.Property == CellsProperty)
            {
                if (IsVisible)
                    SetCellList(Cells);
                else
                    mDeferredSetCellList = true;
            }
            else if (e.Property == HighlightedCellProperty)
            {
                SetHighlightCell(HighlightedCell);
            }
            else if (e.Property == UserControl.IsVisibleProperty)
            {
                // On becoming visible, apply whatever changed while the control was hidden. This
                // happens when Frame no longer matches the drawn frame or a display-setting change
                // was deferred, and also when the cell list was replaced.
                if (IsVisible)
                {
                    // Only redraw if the frame or its display settings changed while the control was hidden.
                    if (mFrame != Frame || mDeferredSetFrame)
                    {
                        SetFrame(Frame);
                        mDeferredSetFrame = false;
                    }
                    if (mDeferredSetCellList)
                    {
                        SetCellList(Cells);
                        mDeferredSetCellList = false;
                    }
                }
            }
            else if (e.Property == ImageObjectProperty)
            {
                SetImageObject(ImageObject);
            }
            else if (e.Property == CacheCellObjectVisualizersProperty)
            {
                // Only turning caching off acts here. Turning it on just makes later SetCellList
                // calls start filling the cache.
                if (!CacheCellObjectVisualizers)
                {
                    ClearCachedVisualizers();
                }
            }
        }

        /// <summary>
        /// Redraws the back image from the frame's holographic channel and moves the FrameChanged
        /// subscription to the new frame. The subscription moves even when the same frame is
        /// redrawn.
        /// </summary>
        private void SetFrame(VMFrame frame)
        {
            // Unhook the previous frame first, so its change events no longer trigger redraws of
            // this view.
            if (mFrame != null)
            {
                mFrame.Model.FrameChanged -= OnFrameChanged;
            }

            // A frame with neither holographic nor phase-contrast data is treated like no frame:
            // the image is cleared and mFrame becomes null.
            if (frame == null || !(frame.Model.HasHolographic || frame.Model.HasPhaseContrast))
            {
                mBackImage.Source = null;
                frame = null;
            }
            else
            {
                BitmapSource source = null;
                // Only the holographic channel is turned into a bitmap. A frame with only
                // phase-contrast data leaves source null, so the back image ends up empty.
                if (frame.Model.HasHolographic)
                {
                    ChannelImage channelImage = frame.Model.Holographic.GetChannelImage();
                    ImageData image = channelImage != null ? channelImage.GetData() : null;
                    if (image != null)
                    {
                        // Only valid unmanaged Gray32Float data is converted. For any other format
                        // source stays null.
                        if (image.ValidUnmanaged && image.Format == PixelFormats.Gray32Float)
                        {
                            // Defaults are the channel's data range and a black-white palette. The
                            // two flags below replace either part independently.
                            float lowerBound = channelImage.MinValue;
                            float upperBound = channelImage.MaxValue;
                            List<PaletteItem> paletteItems = PaletteItem.BlackWhite;
                            if (UseImageColorBounds)
                            {
                                lowerBound = channelImage.ColorRangeMin;
                                upperBound = channelImage.ColorRangeMax;
                            }
                            if (UseImagePalette)
                            {
                                paletteItems = channelImage.PaletteItems;
                            }

                            source = GraphicsTools.FloatMatrixToBitmapIndexed(
                                image.Data,
                                image.DataRowStridePixels,
                                new IntRect(image.Rect),
                                lowerBound, upperBound, GraphicsTools.PaletteItemsToBitmapPalette(paletteItems));
                        }

                        // The raw data and the channel image are disposed after conversion,
                        // whether or not a bitmap was made.
                        image.Dispose();
                    }
                    if (channelImage != null)
                        channelImage.Dispose();
                }

                // Refit only when the image size changes or either image is missing. For example,
                // replacing one 1024x1024 image with another keeps the user's pan and zoom, while
                // switching to 512x512 resets them. ScaleToFit itself returns early when the new
                // source is null.
                bool scaleToFit = source == null || mBackImage.Source == null || 
                    (mBackImage.Source.Width != source.Width || mBackImage.Source.Height != source.Height);
                mBackImage.Source = source;

                if (scaleToFit)
                {
                    ScaleToFit();
                }
            }
            mFrame = frame;

            if (mFrame != null)
            {
                mFrame.Model.FrameChanged += OnFrameChanged;
            }

            // The image-object visualizer is rebuilt after every redraw, so it uses the
            // mImageScale possibly just changed by ScaleToFit.
            SetImageObject(ImageObject);
        }

        /// <summary>
        /// Replaces the displayed cell visualizers with ones for the given cells, reusing cached
        /// visualizers where possible.
        /// </summary>
        private void SetCellList(IEnumerable<VMCell> cells)
        {
            // Every old visualizer leaves the panel. Cached ones stay alive and subscribed for
            // later reuse; all others are unhooked from hover changes and disposed.
            foreach (ImageObjectVisualizer visualizer in mCellVisualizers)
            {
                mPanel.Children.Remove(visualizer);
                if (!IsVisualizerCached(visualizer))
                {
                    ImageObjectVisualizer.HoverPropertyDescriptor.RemoveValueChanged(visualizer, OnVisualizerHoverChanged);
                    visualizer.Dispose();
                }
            }
            mCellVisualizers.Clear();
            if (cells == null || !cells.Any())
                return;

            // Check for cached visualizers
            foreach (VMCell cell in cells)
            {
                // With caching on, this finds or creates a cached visualizer for the cell. With
                // caching off it only looks up existing cache entries, and the cache is cleared
                // whenever caching is switched off, so a fresh uncached visualizer is usually
                // created.
                ImageObjectVisualizer visualizer = GetCachedVisualizer(cell, CacheCellObjectVisualizers);
                if (visualizer == null)
                {
                    visualizer = CreateVisualizerForCell(cell);
                }

                mPanel.Children.Add(visualizer);
                mCellVisualizers.Add(visualizer);
            }

            // Remove cached visualizers that no longer exist
            if (!cells.Any(c => c.Model.Frame != cells.First().Model.Frame))
            {
                List<ImageObjectVisualizer> cachedFrameVisualizers;
                if (mCachedVisualizers.TryGetValue(cells.First().Model.Frame, out cachedFrameVisualizers))
                {
                    for (int i = cachedFrameVisualizers.Count - 1; i >= 0; i--)
                    {
                        if (!mCellVisualizers.Contains(cachedFrameVisualizers[i]))
                        {
                            ImageObjectVisualizer.HoverPropertyDescriptor.RemoveValueChanged(cachedFrameVisualizers[i], OnVisualizerHoverChanged);
                            cachedFrameVisualizers[i].Dispose();
                            cachedFrameVisualizers.RemoveAt(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scrolls the view so the cell is visible, if needed, and plays a fading cross on its
        /// centre. Nothing happens for null, or for the cell whose visualizer the mouse is
        /// currently over.
        /// </summary>
        private void SetHighlightCell(VMCell cell)
        {
            if (cell == null || (mHoverCellVisualizer != null && mHoverCellVisualizer.DataContext == cell))
                return;

            // Radius of a circle with the cell's pixel area, converted to view units plus a
            // 20-unit margin. For example, an area of 314 gives radius 10; with mImageScale 0.5
            // and zoom 2 that is 10, plus 20 gives 30.
            double animationExtend = Math.Sqrt(cell.Model.Features[CellFeature.AREAPXL] / Math.PI) * mImageScale * this.mPanelTransformMatrix.M11 + 20;
            // The unzoomed image size in panel units, which is the size of the visible area used
            // as the bound below.
            double imageWidth = mBackImage.Source != null ? mBackImage.Source.Width * mImageScale : 0;
            double imageHeight = mBackImage.Source != null ? mBackImage.Source.Height * mImageScale : 0;
            // Cell centre in panel units before zoom; the cross is placed here because the panel
            // itself carries the transform. Only M11 is used for zoom, because the matrix is
            // changed only by translation and uniform ScaleAt.
            Point cellCenter = new Point(cell.Model.Features[CellFeature.CENTROIDXPXL] * mImageScale, cell.Model.Features[CellFeature.CENTROIDYPXL] * mImageScale);
            Point scaledCenter = new Point(cellCenter.X * mPanelTransformMatrix.M11, cellCenter.Y * mPanelTransformMatrix.M11);
            Point viewCenter = new Point(scaledCenter.X + mPanelTransformMatrix.OffsetX, scaledCenter.Y + mPanelTransformMatrix.OffsetY);

            // PanTo Animation
            if (viewCenter.X - animationExtend < 0 || viewCenter.X + animationExtend > imageWidth ||
                viewCenter.Y - animationExtend < 0 || viewCenter.Y + animationExtend > imageHeight)
            {
                Point panelOffsetNew = new Point(mPanelTransformMatrix.OffsetX, mPanelTransformMatrix.OffsetY);

                // Shift so that the circle's near edge lands exactly on the view edge. For
                // example, scaledCenter.X 50 and extend 30 give offset -20, putting the left edge
                // of the circle at 0.
                if (viewCenter.X - animationExtend < 0)
                    panelOffsetNew.X = -(scaledCenter.X - animationExtend);
                else if (viewCenter.X + animationExtend > imageWidth)
                    panelOffsetNew.X = -(scaledCenter.X + animationExtend - imageWidth);
                
                // Clamp the offset between 0 and imageWidth*(1-zoom), so the zoomed image always
                // covers the view. For example, width 400 at zoom 2 allows offsets from -400 to 0.
                if (panelOffsetNew.X > 0)
                    panelOffsetNew.X = 0;
                if (panelOffsetNew.X + imageWidth * mPanelTransformMatrix.M11 < imageWidth)
                    panelOffsetNew.X = imageWidth - imageWidth * mPanelTransformMatrix.M11;

                if (viewCenter.Y - animationExtend < 0)
                    panelOffsetNew.Y = -(scaledCenter.Y - animationExtend);
                else if (viewCenter.Y + animationExtend > imageHeight)
                    panelOffsetNew.Y = -(scaledCenter.Y + animationExtend - imageHeight);

                if (panelOffsetNew.Y > 0)
                    panelOffsetNew.Y = 0;
                if (panelOffsetNew.Y + imageHeight * mPanelTransformMatrix.M11 < imageHeight)
                    panelOffsetNew.Y = imageHeight - imageHeight * mPanelTransformMatrix.M11;

                // Animating PanelOffset moves the matrix on every tick through OnPropertyChanged
                // and SetPanelOffset. The animation takes 300 ms with eased start and end.
                PointAnimation animationCenter = new PointAnimation(new Point(mPanelTransformMatrix.OffsetX, mPanelTransformMatrix.OffsetY), panelOffsetNew, TimeSpan.FromMilliseconds(300));
                animationCenter.AccelerationRatio = 0.1;
                animationCenter.DecelerationRatio = 0.3;
                BeginAnimation(PanelOffsetProperty, animationCenter);
            }

            // Cross Animation
            if (mHighlightCellAnimation != null)
            {
                mPanel.DeleteVisual(mHighlightCellAnimation);
                mHighlightCellAnimation = null;
            }
            var cross = new FadingCrossAnimation(cellCenter);
            // The check stops an older cross that finishes late from removing a newer one.
            cross.Completed += () =>
            {
                if (mHighlightCellAnimation == cross)
                {
                    mPanel.DeleteVisual(mHighlightCellAnimation);
                    mHighlightCellAnimation = null;
                }
            };
            mHighlightCellAnimation = cross;
            mHighlightCellAnimation.Start();
            mPanel.AddVisual(mHighlightCellAnimation);
        }

        /// <summary>
        /// Disposes the previous image-object visualizer and, for a non-null object, adds a new one
        /// built with the current scale and ImageObjectVisualizerStyle.
        /// </summary>
        private void SetImageObject(object imageObject)
        {
            if (mImageObjectVisualizer != null)
            {
                mImageObjectVisualizer.Dispose();
                mPanel.Children.Remove(mImageObjectVisualizer);
            }

            if (imageObject != null)
            {
                mImageObjectVisualizer = new ImageObjectVisualizer(this, mImageScale)
                {
                    Style = this.ImageObjectVisualizerStyle,
                    DataContext = imageObject,
                };
                mPanel.Children.Add(mImageObjectVisualizer);
            }
        }

        /// <summary>
        /// Replaces only the translation and keeps the zoom. This is the path used by the
        /// PanelOffset animation.
        /// </summary>
        private void SetPanelOffset(Point offset)
        {
            mPanelTransformMatrix.OffsetX = offset.X;
            mPanelTransformMatrix.OffsetY = offset.Y;
            ApplyPanelTransform();
        }

        /// <summary>
        /// Sizes the image and panel so the whole image fits the grid, and resets pan and zoom to
        /// identity. Does nothing without an image.
        /// </summary>
        private void ScaleToFit()
        {
            if (mBackImage.Source == null)
                return;

            double imageWidth = mBackImage.Source.Width;
            double imageHeight = mBackImage.Source.Height;
            double viewportWidth = mGrid.ActualWidth;
            double viewportHeight = mGrid.ActualHeight;
            // Fit the width when the image is relatively wider than the viewport, otherwise fit
            // the height. For example, image 1000x500 in viewport 800x600: 600*1000 > 800*500, so
            // scale 0.8 gives 800x400. Before layout the grid size is 0 and the scale becomes 0;
            // the later SizeChanged refits because M11 is still 1.
            double scale = viewportHeight * imageWidth > viewportWidth * imageHeight ? viewportWidth / imageWidth : viewportHeight / imageHeight;

            mImageScale = scale;

            mPanel.Width = mBackImage.Width = mImageScale * this.mBackImage.Source.Width;
            mPanel.Height = mBackImage.Height = mImageScale * this.mBackImage.Source.Height;

            // Both shown and cached visualizers get the new scale, so reused cached ones match the
            // current image size.
            mCellVisualizers.ForEach(v => v.HandleScaleChanged(mImageScale));
            mCachedVisualizers.SelectMany(v => v.Value).ForEach(v => v.HandleScaleChanged(mImageScale));
            mPanelTransformMatrix.SetIdentity();
            ApplyPanelTransform();
        }

        /// <summary>
        /// Copies the matrix into the render transform and tells each shown cell visualizer that
        /// the panel moved. Cached visualizers that are not shown are not notified.
        /// </summary>
        private void ApplyPanelTransform()
        {
            this.mPanelTransform.Matrix = this.mPanelTransformMatrix;
            foreach (ImageObjectVisualizer visualizer in mCellVisualizers)
            {
                visualizer.HandlePanelChange();
            }
        }

        private void OnVisualizerHoverChanged(object sender, EventArgs e)
        {
            // Recomputed from all shown visualizers rather than from the sender. When the mouse
            // leaves one cell and enters another, HoverCell ends up as whichever visualizer
            // reports Hover at that point.
            mHoverCellVisualizer = mCellVisualizers.FirstOrDefault(v => v.Hover);
            if (mHoverCellVisualizer != null)
            {
                HoverCell = mHoverCellVisualizer.DataContext as VMCell;
            }
            else
            {
                HoverCell = null;
            }
        }
        
        /// <summary>
        /// Only coloring and reconstruction changes redraw. The redraw uses the Frame property, not
        /// the frame passed with the event, and runs even while the control is hidden.
        /// </summary>
        private void OnFrameChanged(ModelFrame frame, ModelFrame.FrameChange change, object arg)
        {
            if (change == ModelFrame.FrameChange.Coloring || change == ModelFrame.FrameChange.Reconstruction)
                SetFrame(Frame);
        }

        /// <summary>
        /// With add false this only returns an existing cached visualizer or null, and never
        /// creates one. With add true it creates the frame's list and the cell's visualizer as
        /// needed and stores them. Cells are matched by reference to the visualizer's DataContext.
        /// </summary>
        private ImageObjectVisualizer GetCachedVisualizer(VMCell cell, bool add)
        {
            List<ImageObjectVisualizer> frameVisualizers;

            if (!mCachedVisualizers.TryGetValue(cell.Model.Frame, out frameVisualizers) && add)
            {
                mCachedVisualizers[cell.Model.Frame] = frameVisualizers = new List<ImageObjectVisualizer>();
            }
            
            var visualizer = frameVisualizers != null ? frameVisualizers.FirstOrDefault(v => v.DataContext == cell) : null;
            if (visualizer == null && add)
            {
                frameVisualizers.Add(visualizer = CreateVisualizerForCell(cell));
            }

            return visualizer;
        }

        /// <summary>
        /// Linear search through every cached list, used to decide whether a removed visualizer may
        /// be disposed.
        /// </summary>
        private bool IsVisualizerCached(ImageObjectVisualizer visualizer)
        {
            foreach (var collection in mCachedVisualizers)
            {
                if (collection.Value.Contains(visualizer))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unhooks and disposes every cached visualizer, then empties the cache.
        /// </summary>
        private void ClearCachedVisualizers()
        {
            foreach (var visualizer in mCachedVisualizers.SelectMany(v => v.Value))
            {
                ImageObjectVisualizer.HoverPropertyDescriptor.RemoveValueChanged(visualizer, OnVisualizerHoverChanged);
                visualizer.Dispose();
            }

            mCachedVisualizers.Clear();
        }

        /// <summary>
        /// Each visualizer created here is hooked to hover changes, so every path that disposes one
        /// must also call RemoveValueChanged. The style is read at creation, so later style changes
        /// do not reach existing visualizers.
        /// </summary>
        private ImageObjectVisualizer CreateVisualizerForCell(VMCell cell)
        {
            var visualizer = new ImageObjectVisualizer(this, mImageScale)
            {
                DataContext = cell,
                Style = CellObjectVisualizerStyle
            };
            ImageObjectVisualizer.HoverPropertyDescriptor.AddValueChanged(visualizer, OnVisualizerHoverChanged);
            return visualizer;
        }

        private void mGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            mDragging = false;
            // Mapping the position inside the transformed grid through the pan/zoom matrix gives a
            // point in the untransformed parent space. That point does not move as the panel is
            // panned, so drag deltas stay stable.
            mDragPoint = this.mPanelTransformMatrix.Transform(e.GetPosition(this.mInnerGrid));
        }

        private void mGrid_MouseMove(object sender, MouseEventArgs e)
        {
            var mousePoint = mPanelTransformMatrix.Transform(e.GetPosition(this.mInnerGrid));

            if (PanZoomAllowed && mDragPoint.HasValue && e.LeftButton == MouseButtonState.Pressed && !mDragging)
            {
                // The 5-unit threshold lets a slightly shaky press still count as a click instead
                // of a pan.
                if ((mousePoint - mDragPoint.Value).Length > 5)
                {
                    this.Cursor = ((TextBlock)Resources["CursorGrabbing"]).Cursor;
                    mDragging = true;
                }
            }

            if (mDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                // The delta is in parent space, so the content follows the mouse one to one.
                // Storing the new point makes the next delta relative to this move.
                this.mPanelTransformMatrix.Translate(mousePoint.X - mDragPoint.Value.X, mousePoint.Y - mDragPoint.Value.Y);
                ApplyPanelTransform();
                mDragPoint = mousePoint;
            }
            else
            {
                // Outside a drag, report the image-pixel position. GetPosition on the panel
                // already undoes pan and zoom, and dividing by mImageScale undoes the fit; for
                // example, panel point (100,40) at scale 0.5 gives (200,80).
                if (MouseMoveCommand != null && MouseMoveCommand.CanExecute(null))
                {
                    Point pos = e.GetPosition(mPanel);
                    pos = new Point(pos.X / mImageScale, pos.Y / mImageScale);
                    MouseMoveCommand.Execute(new object[] { pos, HoverCell });
                }
            }
        }

        /// <summary>
        /// The button release ends any pan. It counts as a left click only if no drag started since
        /// the press.
        /// </summary>
        private void mGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            this.Cursor = Cursors.Arrow;

            this.mDragPoint = null;

            if (!this.mDragging)
            {
                Point pos = e.GetPosition(mPanel);
                pos = new Point(pos.X / mImageScale, pos.Y / mImageScale);

                if (MouseClickCommand != null && MouseClickCommand.CanExecute(null))
                {
                    MouseClickCommand.Execute(new object[] { false, pos, HoverCell });
                }

                // A click closes the annotation popups of all shown visualizers except the hovered
                // one.
                mCellVisualizers.Except(mHoverCellVisualizer).ForEach(v => v.AnnotationPopupIsOpen = false);
            }

            this.mDragging = false;
        }

        /// <summary>
        /// Right button never pans. It reports a right click unless a left drag is in progress, and
        /// always ends that drag.
        /// </summary>
        private void mGrid_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            if (!this.mDragging)
            {
                Point pos = e.GetPosition(mPanel);
                pos = new Point(pos.X / mImageScale, pos.Y / mImageScale);

                if (MouseClickCommand != null && MouseClickCommand.CanExecute(null))
                {
                    MouseClickCommand.Execute(new object[] { true, pos, HoverCell });
                }
            }

            this.mDragging = false;
        }

        /// <summary>
        /// Each wheel event zooms by a factor of 1.1 regardless of the size of Delta, so two
        /// notches in give 1.21. Scaling around the cursor's parent-space point keeps the content
        /// under the cursor in place.
        /// </summary>
        private void mGrid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            Point zoomPoint = this.mPanelTransformMatrix.Transform(e.GetPosition(this.mInnerGrid));

            if (PanZoomAllowed)
            {
                double scale = e.Delta > 0 ? 1.1 : 1 / 1.1;
                this.mPanelTransformMatrix.ScaleAt(scale, scale, zoomPoint.X, zoomPoint.Y);
                ApplyPanelTransform();
            }

            {
                // The wheel command fires even when zoom is disabled. It sees the position under
                // the cursor after any zoom just applied.
                Point pos = e.GetPosition(mPanel);
                pos = new Point(pos.X / mImageScale, pos.Y / mImageScale);

                if (MouseWheelCommand != null && MouseWheelCommand.CanExecute(null))
                {
                    MouseWheelCommand.Execute(new object[] { pos, e.Delta, HoverCell });
                }
            }
        }

        private void mPanel_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Leaving the panel ends the drag but keeps mDragPoint. Coming back with the button held
        /// restarts panning only after another 5-unit move.
        /// </summary>
        private void mPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            mDragging = false;
        }

        private void mPanel_Unloaded(object sender, RoutedEventArgs e)
        {
            mDragging = false;
        }

        /// <summary>
        /// Refits only while the zoom is 1. A pure pan leaves M11 at 1, so a resize after panning
        /// alone resets the view.
        /// </summary>
        private void mGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // only update scale when no pan/zoom happened so far
            if (mPanelTransformMatrix.M11 == 1)
                ScaleToFit();
        }
    }
}
