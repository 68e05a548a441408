/*
 * View model for one segmented cell inside a tracking analysis, built on VMCell and linked to its
 * frame point, its track and the analysis that owns it. The constructor copies the model's
 * perimeter and centroid into a TrackedCellVisualizationProps object, whose dependency properties
 * give bindings the outline, brushes, thicknesses and an optional line to draw. It also attaches a
 * VMTrackCellInfo as Tag for hover data. Selection is stored on the linked VMTrackedCell when
 * there is one, so all cell view models sharing that track read the same flag; without a track a
 * local field holds it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// ViewModel for a single cell (tracking).
    /// </summary>
    public class VMCellTracking : VMCell
    {
        private VMTrackedCellInFrame mTrackedPoint;
        private TrackedCellVisualizationProps mVisualization;
        /// <summary>
        /// Null means the cell is not tracked; this field also decides where IsSelected is stored.
        /// </summary>
        private VMTrackedCell mTrackedCell;
        /// <summary>
        /// Read and written only while TrackedCell is null; once a track is linked, this value is
        /// ignored rather than copied over.
        /// </summary>
        private bool mIsSelected;
        private bool mIsIncluded;

        /// <summary>
        /// The framepoint with placement for this cell (if it is tracked).
        /// </summary>
        public VMTrackedCellInFrame TrackedPoint
        {
            get { return mTrackedPoint; }

            set { SetProperty(ref mTrackedPoint, value); }
        }

        /// <summary>
        /// Representation of generic props in easy to bind provider.
        /// </summary>
        public TrackedCellVisualizationProps Visualization
        {
            get { return mVisualization; }

            set { SetProperty(ref mVisualization, value); }
        }

        /// <summary>
        /// Reference to the tracking analysis run that this cell belongs to (what could be many).
        /// </summary>
        public VMTrackingAnalysis TrackingAnalysis { get; }

        /// <summary>
        /// The tracked cell of which this cell instance is a part of (for the respective frame).
        /// </summary>
        public VMTrackedCell TrackedCell
        {
            get { return mTrackedCell; }

            set
            {
                // IsTracked is derived from TrackedCell and has no setter of its own, so it must
                // be raised here when SetProperty reports a change, or bindings to IsTracked keep
                // the old value.
                if (SetProperty(ref mTrackedCell, value))
                {
                    NotifyPropertyChanged("IsTracked");
                }
            }
        }

        /// <summary>
        /// Flags if this cell is focused by the user.
        /// </summary>
        public bool IsSelected
        {
            // With a track, the flag comes from the shared VMTrackedCell, so every cell view model
            // pointing at the same track returns the same value.
            get
            {
                // LEGACY COMPATIBILIY FOR ACQUISITION
                if (TrackedCell != null)
                    return TrackedCell.IsSelected;

                return mIsSelected;
            }

            // Writes go to the same place the getter reads from. Only this instance raises
            // IsSelected here; other cell view models sharing the track are not notified by this
            // setter.
            set
            {
                // LEGACY COMPATIBILIY FOR ACQUISITION
                if (TrackedCell != null)
                    TrackedCell.IsSelected = value;
                else
                    mIsSelected = value;

                // Raised on every set, even when the value did not change.
                NotifyPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Flags if this cell is tracked in the current context.
        /// </summary>
        public bool IsTracked => TrackedCell != null;

        /// <summary>
        /// Flags if the cell is enabled.
        /// </summary>
        public bool IsIncluded
        { 
            get { return mIsIncluded; }
            set { SetProperty(ref mIsIncluded, value); }
        }

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        /// <param name="cell">The model instance that defines the data.</param>
        /// <param name="analysis">The analysis that defines the context of the tracking.</param>
        public VMCellTracking(ModelCell cell, VMTrackingAnalysis analysis)
            : base(cell)
        {
            // TrackingAnalysis has no setter, so this constructor is the only place it is
            // assigned.
            TrackingAnalysis = analysis;
            // Model is read here after the base constructor has run with cell. Perimeter is copied
            // as the same array reference.
            Visualization = new TrackedCellVisualizationProps();
            Visualization.Perimeter = Model.Perimeter;
            // The centre is taken from the two feature values CENTROIDXPXL and CENTROIDYPXL, used
            // as X and Y.
            Visualization.CenterPoint = new Point(
                Model.Features[CellFeature.CENTROIDXPXL], 
                Model.Features[CellFeature.CENTROIDYPXL]);
            // A fresh VMTrackCellInfo reports ShowData as false until both a tracked point and
            // ShowData are set on it.
            Tag = new VMTrackCellInfo();
        }
    }

    /// <summary>
    /// Holds visualization properties for a VMCellTracking such that DependencyProperties can bind to it.
    /// </summary>
    public class TrackedCellVisualizationProps : DependencyObject
    {
        /// <summary>
        /// No default is given, so Perimeter is null until assigned. As a DependencyObject, this
        /// class can only be accessed from the thread that created it.
        /// </summary>
        public static readonly DependencyProperty PerimeterProperty =
            DependencyProperty.Register("Perimeter",
                                         typeof(int[]),
                                         typeof(TrackedCellVisualizationProps));

        public int[] Perimeter
        {
            get { return (int[])GetValue(PerimeterProperty); }
            set { SetValue(PerimeterProperty, value); }
        }

        /// <summary>
        /// The default must be a double literal (2.0, not 2), because WPF checks the metadata
        /// default against the registered type.
        /// </summary>
        public static readonly DependencyProperty PerimeterThicknessProperty =
            DependencyProperty.Register("PerimeterThickness",
                                         typeof(double),
                                         typeof(TrackedCellVisualizationProps),
                                         new PropertyMetadata(2.0));

        public double PerimeterThickness
        {
            get { return (double)GetValue(PerimeterThicknessProperty); }
            set { SetValue(PerimeterThicknessProperty, value); }
        }

        /// <summary>
        /// NormalBrush, HoverBrush and FillBrush have no defaults and stay null until a caller sets
        /// them.
        /// </summary>
        public static readonly DependencyProperty NormalBrushProperty =
            DependencyProperty.Register("NormalBrush",
                                         typeof(System.Windows.Media.Brush),
                                         typeof(TrackedCellVisualizationProps));

        public System.Windows.Media.Brush NormalBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(NormalBrushProperty); }
            set { SetValue(NormalBrushProperty, value); }
        }

        public static readonly DependencyProperty HoverBrushProperty =
            DependencyProperty.Register("HoverBrush",
                                         typeof(System.Windows.Media.Brush),
                                         typeof(TrackedCellVisualizationProps));
        public System.Windows.Media.Brush HoverBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(HoverBrushProperty); }
            set { SetValue(HoverBrushProperty, value); }
        }

        public static readonly DependencyProperty FillBrushProperty =
            DependencyProperty.Register("FillBrush",
                                         typeof(System.Windows.Media.Brush),
                                         typeof(TrackedCellVisualizationProps));

        public System.Windows.Media.Brush FillBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(FillBrushProperty); }
            set { SetValue(FillBrushProperty, value); }
        }

        /// <summary>
        /// Change notification fires only when a different list instance is assigned; adding points
        /// to the same List does not notify bindings.
        /// </summary>
        public static readonly DependencyProperty TrackProperty =
            DependencyProperty.Register("Track",
                                         typeof(List<Point>),
                                         typeof(TrackedCellVisualizationProps));

        public List<Point> Track
        {
            get { return (List<Point>)GetValue(TrackProperty); }
            set { SetValue(TrackProperty, value); }
        }

        /// <summary>
        /// Without a default this is the zero point (0,0). The constructor overwrites it with the
        /// centroid.
        /// </summary>
        public static readonly DependencyProperty CenterPointProperty =
            DependencyProperty.Register("CenterPoint",
                                         typeof(Point),
                                         typeof(TrackedCellVisualizationProps));

        public Point CenterPoint
        {
            get { return (Point)GetValue(CenterPointProperty); }
            set { SetValue(CenterPointProperty, value); }
        }

        /// <summary>
        /// Uses the same 2.0 default as PerimeterThickness, so hovering does not change the width
        /// until a caller sets one of them.
        /// </summary>
        public static readonly DependencyProperty HoverThicknessProperty = 
            DependencyProperty.Register("HoverThickness",
                                         typeof(double),
                                         typeof(TrackedCellVisualizationProps),
                                         new PropertyMetadata(2.0));

        public double HoverThickness
        {
            get { return (double)GetValue(HoverThicknessProperty); }
            set { SetValue(HoverThicknessProperty, value); }
        }

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public static readonly DependencyProperty HasAnnotationProperty =
            DependencyProperty.Register("HasAnnotation",
                                         typeof(bool),
                                         typeof(TrackedCellVisualizationProps));

        public bool HasAnnotation
        {
            get { return (bool)GetValue(HasAnnotationProperty); }
            set { SetValue(HasAnnotationProperty, value); }
        }

        /// <summary>
        /// LineVisible, LineFromPoint, LineBrush, LineThickness and LineHoverThickness together
        /// describe the optional line. Only LineVisible has an explicit default, false.
        /// </summary>
        public static readonly DependencyProperty LineVisibleProperty = 
            DependencyProperty.Register("LineVisible",
                                         typeof(bool),
                                         typeof(TrackedCellVisualizationProps),
                                         new PropertyMetadata(false));

        public bool LineVisible
        {
            get { return (bool)GetValue(LineVisibleProperty); }
            set { SetValue(LineVisibleProperty, value); }
        }

        /// <summary>
        /// Defaults to the zero point until set.
        /// </summary>
        public static readonly DependencyProperty LineFromPointProperty =
            DependencyProperty.Register("LineFromPoint",
                                         typeof(Point),
                                         typeof(TrackedCellVisualizationProps));

        public Point LineFromPoint
        {
            get { return (Point)GetValue(LineFromPointProperty); }
            set { SetValue(LineFromPointProperty, value); }
        }

        public static readonly DependencyProperty LineBrushProperty =
            DependencyProperty.Register("LineBrush",
                                         typeof(System.Windows.Media.Brush),
                                         typeof(TrackedCellVisualizationProps));

        public System.Windows.Media.Brush LineBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(LineBrushProperty); }
            set { SetValue(LineBrushProperty, value); }
        }

        /// <summary>
        /// LineThickness and LineHoverThickness have no metadata, so they default to 0.0, unlike
        /// the 2.0 of the perimeter thicknesses.
        /// </summary>
        public static readonly DependencyProperty LineThicknessProperty =
            DependencyProperty.Register("LineThickness",
                                         typeof(double),
                                         typeof(TrackedCellVisualizationProps));

        public double LineThickness
        {
            get { return (double)GetValue(LineThicknessProperty); }
            set { SetValue(LineThicknessProperty, value); }
        }

        public static readonly DependencyProperty LineHoverThicknessProperty =
            DependencyProperty.Register("LineHoverThickness",
                                         typeof(double),
                                         typeof(TrackedCellVisualizationProps));

        public double LineHoverThickness
        {
            get { return (double)GetValue(LineHoverThicknessProperty); }
            set { SetValue(LineHoverThicknessProperty, value); }
        }
    }
}
