/*
 * Serves as the base for plot axes: a framework element whose look (placement, axis and grid
 * strokes, value text, title font) is held in dependency properties flagged AffectsRender, so
 * setting any of them makes WPF render the scale again. Derived scales do the drawing. They use
 * SetDimensions to detect a size change against the cached draw area, and mShouldRecalculate to
 * defer range recalculation. NotifyScaleChanged tells ScaleChanged subscribers the scale was
 * altered. The Plot reference links the scale to its owning plot.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    public abstract class PlotScale : FrameworkElement
    {
        #region Bindings
        /// <summary>
        /// Placement defaults to Left. Every property in this region is registered with
        /// AffectsRender, so a new value invalidates the visual and causes a redraw, not a new
        /// measure or arrange pass.
        /// </summary>
        public static readonly DependencyProperty PlacementProperty
            = DependencyProperty.Register("Placement", typeof(PlotScalePlacement), typeof(PlotScale),
                new FrameworkPropertyMetadata(PlotScalePlacement.Left, FrameworkPropertyMetadataOptions.AffectsRender));
        public PlotScalePlacement Placement
        {
            get { return (PlotScalePlacement)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }

        public static readonly DependencyProperty AxisStrokeProperty
            = DependencyProperty.Register("AxisStroke", typeof(Brush), typeof(PlotScale),
                new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));
        public Brush AxisStroke
        {
            get { return (Brush)GetValue(AxisStrokeProperty); }
            set { SetValue(AxisStrokeProperty, value); }
        }

        public static readonly DependencyProperty AxisStrokeThicknessProperty
            = DependencyProperty.Register("AxisStrokeThickness", typeof(double), typeof(PlotScale),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double AxisStrokeThickness
        {
            get { return (double)GetValue(AxisStrokeThicknessProperty); }
            set { SetValue(AxisStrokeThicknessProperty, (double)value); }
        }

        /// <summary>
        /// Grid defaults differ from the axis defaults: gray at thickness 0.5 with a solid dash
        /// style, against a black axis stroke at thickness 1.0.
        /// </summary>
        public static readonly DependencyProperty GridStrokeProperty
            = DependencyProperty.Register("GridStroke", typeof(Brush), typeof(PlotScale),
                new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
        public Brush GridStroke
        {
            get { return (Brush)GetValue(GridStrokeProperty); }
            set { SetValue(GridStrokeProperty, value); }
        }

        public static readonly DependencyProperty GridStrokeThicknessProperty
            = DependencyProperty.Register("GridStrokeThickness", typeof(double), typeof(PlotScale),
                new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsRender));
        public double GridStrokeThickness
        {
            get { return (double)GetValue(GridStrokeThicknessProperty); }
            set { SetValue(GridStrokeThicknessProperty, (double)value); }
        }

        public static readonly DependencyProperty GridDashStyleProperty
            = DependencyProperty.Register("GridDashStyle", typeof(DashStyle), typeof(PlotScale),
                new FrameworkPropertyMetadata(DashStyles.Solid, FrameworkPropertyMetadataOptions.AffectsRender));
        public DashStyle GridDashStyle
        {
            get { return (DashStyle)GetValue(GridDashStyleProperty); }
            set { SetValue(GridDashStyleProperty, value); }
        }

        /// <summary>
        /// ShowValues defaults to true and ValuesFontSize to 11. These are kept separate from the
        /// Title properties, whose defaults are Arial at size 14 with normal style and weight.
        /// </summary>
        public static readonly DependencyProperty ShowValuesProperty
            = DependencyProperty.Register("ShowValues", typeof(bool), typeof(PlotScale),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
        public bool ShowValues
        {
            get { return (bool)GetValue(ShowValuesProperty); }
            set { SetValue(ShowValuesProperty, value); }
        }

        public static readonly DependencyProperty ValuesFontSizeProperty
            = DependencyProperty.Register("ValuesFontSize", typeof(double), typeof(PlotScale),
                new FrameworkPropertyMetadata(11.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double ValuesFontSize
        {
            get { return (double)GetValue(ValuesFontSizeProperty); }
            set { SetValue(ValuesFontSizeProperty, (double)value); }
        }

        /// <summary>
        /// Title defaults to null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty
            = DependencyProperty.Register("Title", typeof(string), typeof(PlotScale),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// This FontFamily instance is created once in the metadata, so it is the shared default
        /// for every PlotScale that does not set its own.
        /// </summary>
        public static readonly DependencyProperty TitleFontFamilyProperty
            = DependencyProperty.Register("TitleFontFamily", typeof(FontFamily), typeof(PlotScale),
                new FrameworkPropertyMetadata(new FontFamily("Arial"), FrameworkPropertyMetadataOptions.AffectsRender));
        public FontFamily TitleFontFamily
        {
            get { return (FontFamily)GetValue(TitleFontFamilyProperty); }
            set { SetValue(TitleFontFamilyProperty, value); }
        }

        public static readonly DependencyProperty TitleFontSizeProperty
            = DependencyProperty.Register("TitleFontSize", typeof(double), typeof(PlotScale),
                new FrameworkPropertyMetadata(14.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public double TitleFontSize
        {
            get { return (double)GetValue(TitleFontSizeProperty); }
            set { SetValue(TitleFontSizeProperty, (double)value); }
        }

        public static readonly DependencyProperty TitleFontStyleProperty
            = DependencyProperty.Register("TitleFontStyle", typeof(FontStyle), typeof(PlotScale),
                new FrameworkPropertyMetadata(FontStyles.Normal, FrameworkPropertyMetadataOptions.AffectsRender));
        public FontStyle TitleFontStyle
        {
            get { return (FontStyle)GetValue(TitleFontStyleProperty); }
            set { SetValue(TitleFontStyleProperty, value); }
        }

        public static readonly DependencyProperty TitleFontWeightProperty
            = DependencyProperty.Register("TitleFontWeight", typeof(FontWeight), typeof(PlotScale),
                new FrameworkPropertyMetadata(FontWeights.Normal, FrameworkPropertyMetadataOptions.AffectsRender));
        public FontWeight TitleFontWeight
        {
            get { return (FontWeight)GetValue(TitleFontWeightProperty); }
            set { SetValue(TitleFontWeightProperty, value); }
        }
        #endregion

        /// <summary>
        /// Assigned from outside; nothing in this class sets it or checks it for null.
        /// </summary>
        public PlotBase Plot { get; set; }

        /// <summary>
        /// Holds the last size seen by SetDimensions, with its origin fixed at (0,0). It starts at
        /// 0x0, so the first call at a nonzero size reports a change.
        /// </summary>
        protected Rect mDrawArea = new Rect(0, 0, 0, 0);

        /// <summary>
        /// Set when the range changes; the derived scale recalculates on its next render or
        /// position request and clears it.
        /// </summary>
        protected bool mShouldRecalculate;

        protected bool hover;

        /// <summary>
        /// Protected, so only derived scales can be constructed.
        /// </summary>
        protected PlotScale()
        {

        }

        /// <summary>
        /// Compares ActualWidth and ActualHeight with the cached draw area, and replaces the cache
        /// only when either differs, returning true just in that case. Example: with the cache at
        /// 0x0 and the element at 200x30, it returns true and caches 200x30; a second call at
        /// 200x30 returns false. A first call while the element is still 0x0 returns false.
        /// </summary>
        protected bool SetDimensions()
        {
            if (ActualWidth != mDrawArea.Width || ActualHeight != mDrawArea.Height)
            {
                mDrawArea = new Rect(0, 0, ActualWidth, ActualHeight);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handlers receive the scale that changed, so one handler attached to several scales can
        /// tell them apart.
        /// </summary>
        public event Action<PlotScale> ScaleChanged;

        protected void NotifyScaleChanged()
        {
            // Without this check, raising the event with no subscribers would throw a
            // NullReferenceException.
            if (ScaleChanged != null)
            {
                ScaleChanged(this);
            }
        }
    }
}
