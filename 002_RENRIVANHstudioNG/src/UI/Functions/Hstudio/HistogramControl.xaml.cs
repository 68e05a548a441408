/*
 * A WPF control that shows a histogram image with a color bar under it. Thumbs on the bar mark the
 * stops of a color palette, and users can drag them, add, recolor or delete them, and load, save
 * or delete shared palettes in a database. Changes to dependency properties only set dirty flags
 * in OnPropertyChanged and call Update, which clamps the working bounds, rebuilds the thumbs from
 * a sorted copy of the palette, redraws the histogram image and refreshes the labels. Mouse and
 * menu handlers write back to ColorRangeMin, ColorRangeMax or PaletteItems, and that loops back
 * through OnPropertyChanged into Update. Positions pass through a chain of conversions: a byte
 * color position from 0 to 255 becomes a value between the working bounds, then a 0–255 placement
 * across MinValue..MaxValue, then pixels.
 */
#region Using directives.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Input;

using System.ComponentModel;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.Common;
using RENRIVAN.ImageDatabase;

#endregion


namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public partial class HistogramControl : UserControl
    {
        #region Dependency Properties Definition

        /// <summary>
        /// While true, Update returns at once and the dirty flags keep piling up. Setting it back
        /// to false runs Update, which applies everything still pending in one pass.
        /// </summary>
        public static readonly DependencyProperty SuppressRenderProperty =
            DependencyProperty.Register("SuppressRender", typeof(bool), typeof(HistogramControl));

        public bool SuppressRender
        {
            get { return (bool)GetValue(SuppressRenderProperty); }
            set { SetValue(SuppressRenderProperty, value); }
        }


        /// <summary>
        /// MinValue and MaxValue give the full value range of the histogram. PhaseValueToPlacement
        /// maps it linearly onto placements 0 to 255, and Update uses it to clamp the color range
        /// bounds.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(float), typeof(HistogramControl));

        public float MinValue
        {
            get { return (float)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }


        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(float), typeof(HistogramControl));

        public float MaxValue
        {
            get { return (float)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }


        /// <summary>
        /// The histogram bins, passed unchanged to Histogram.DrawHistogram together with the
        /// palette and bounds.
        /// </summary>
        public static readonly DependencyProperty HistogramProperty =
            DependencyProperty.Register("Histogram", typeof(uint[]), typeof(HistogramControl));

        public uint[] Histogram
        {
            get { return (uint[])GetValue(HistogramProperty); }
            set { SetValue(HistogramProperty, value); }
        }


        /// <summary>
        /// The requested lower bound of the color range, in value units. Update copies it into
        /// mLowerBound and replaces it with MinValue if it falls outside MinValue..MaxValue.
        /// Dragging the lower end thumb writes it back.
        /// </summary>
        public static readonly DependencyProperty ColorRangeMinProperty =
            DependencyProperty.Register("ColorRangeMin", typeof(float), typeof(HistogramControl));

        public float ColorRangeMin
        {
            get { return (float)GetValue(ColorRangeMinProperty); }
            set { SetValue(ColorRangeMinProperty, value); }
        }


        /// <summary>
        /// Upper counterpart of ColorRangeMin. Update replaces it with MaxValue when it is out of
        /// range, and dragging the upper end thumb writes it back.
        /// </summary>
        public static readonly DependencyProperty ColorRangeMaxProperty =
            DependencyProperty.Register("ColorRangeMax", typeof(float), typeof(HistogramControl));

        public float ColorRangeMax
        {
            get { return (float)GetValue(ColorRangeMaxProperty); }
            set { SetValue(ColorRangeMaxProperty, value); }
        }


        /// <summary>
        /// The palette color stops. Each assignment triggers a rebuild of all thumbs from a copy
        /// sorted by Position, so the handlers assign new list instances to make sure the change is
        /// seen.
        /// </summary>
        public static readonly DependencyProperty PaletteItemsProperty =
            DependencyProperty.Register("PaletteItems", typeof(List<PaletteItem>), typeof(HistogramControl));

        public List<PaletteItem> PaletteItems
        {
            get { return (List<PaletteItem>)GetValue(PaletteItemsProperty); }
            set { SetValue(PaletteItemsProperty, value); }
        }


        /// <summary>
        /// Multiplier that turns values into the numbers shown in the labels. When it is zero,
        /// Update hides the min, max and current labels.
        /// </summary>
        public static readonly DependencyProperty InfoValueScaleProperty =
            DependencyProperty.Register("InfoValueScale", typeof(double), typeof(HistogramControl));

        public double InfoValueScale
        {
            get { return (double)GetValue(InfoValueScaleProperty); }
            set { SetValue(InfoValueScaleProperty, value); }
        }


        public static readonly DependencyProperty ApplyCommandProperty =
           DependencyProperty.Register("ApplyCommand", typeof(ICommand), typeof(HistogramControl));

        public ICommand ApplyCommand
        {
            get { return (ICommand)GetValue(ApplyCommandProperty); }
            set { SetValue(ApplyCommandProperty, value); }
        }

        public static readonly DependencyProperty ApplyCheckedCommandProperty =
           DependencyProperty.Register("ApplyCheckedCommand", typeof(ICommand), typeof(HistogramControl));

        public ICommand ApplyCheckedCommand
        {
            get { return (ICommand)GetValue(ApplyCheckedCommandProperty); }
            set { SetValue(ApplyCheckedCommandProperty, value); }
        }

        public static readonly DependencyProperty ApplyAllCommandProperty =
           DependencyProperty.Register("ApplyAllCommand", typeof(ICommand), typeof(HistogramControl));

        public ICommand ApplyAllCommand
        {
            get { return (ICommand)GetValue(ApplyAllCommandProperty); }
            set { SetValue(ApplyAllCommandProperty, value); }
        }


        public static readonly DependencyProperty ApplyVisibleProperty =
           DependencyProperty.Register("ApplyVisible", typeof(bool), typeof(HistogramControl));

        public bool ApplyVisible
        {
            get { return (bool)GetValue(ApplyVisibleProperty); }
            set { SetValue(ApplyVisibleProperty, value); }
        }

        /// <summary>
        /// A new value marks that a new image was loaded. OnPropertyChanged then clears the common
        /// palette selection.
        /// </summary>
        public static readonly DependencyProperty FrameIDProperty =
            DependencyProperty.Register("FrameID", typeof(int), typeof(HistogramControl));

        public int FrameID
        {
            get { return (int)GetValue(FrameIDProperty); }
            set { SetValue(FrameIDProperty, value); }
        }

        /// <summary>
        /// The output image, written by Update from Histogram.DrawHistogram.
        /// </summary>
        public static readonly DependencyProperty HistogramImageSourceProperty =
            DependencyProperty.Register("HistogramImageSource", typeof(ImageSource), typeof(HistogramControl));

        public ImageSource HistogramImageSource
        {
            get { return (ImageSource)GetValue(HistogramImageSourceProperty); }
            set { SetValue(HistogramImageSourceProperty, value); }
        }

        /// <summary>
        /// Source of the common palettes. The control listens to its PropertyChanged while it is
        /// assigned.
        /// </summary>
        public static readonly DependencyProperty DatabaseProperty =
            DependencyProperty.Register("Database", typeof(VMImageDB), typeof(HistogramControl));

        public VMImageDB Database
        {
            get { return (VMImageDB)GetValue(DatabaseProperty); }
            set { SetValue(DatabaseProperty, value); }
        }

        #endregion Dependency Properties Definition


        #region members
        /// <summary>
        /// Thumbs for the inner palette stops, indices 1 to Count-2. On each palette update their
        /// visuals are removed from both surfaces and new thumbs are created.
        /// </summary>
        private List<ColorThumbItem> additionalThumbs = new List<ColorThumbItem>();
        /// <summary>
        /// The end thumbs always exist, sit at color positions 0 and 255, are drawn as rectangles,
        /// and can never be deleted.
        /// </summary>
        private ColorThumbItem lowerThumb;
        private ColorThumbItem upperThumb;
        /// <summary>
        /// The thumb under the pointer at the last left or right button down, or null if none was
        /// hit. Dragging, the context menu choices and the color-change actions all act on it.
        /// </summary>
        private ColorThumbItem mouseDownThumbItem;
        /// <summary>
        /// The thumb currently drawn with the grey highlight pen.
        /// </summary>
        private ColorThumbItem hoverThumbItem;
        /// <summary>
        /// Left offset of the histogram inside the wider color bar. It is set only when the bar is
        /// wider, and integer division truncates it: a bar 305 px wide over a histogram 300 px wide
        /// gives 5 / 2 = 2.
        /// </summary>
        private double histogramPadding;
        private int colorbarWidth;
        private int histogramWidth;
        private int histogramHeight;
        /// <summary>
        /// Thumb marker sizes, recomputed from the color bar height on each resize.
        /// </summary>
        private Size triangleSize;
        private Size rectangleSize;
        private Pen greyPen = new Pen(Brushes.DarkGray, 2.0);
        private Pen blackPen = new Pen(Brushes.Black, 1.0);
        private Pen redPen = new Pen(Brushes.Crimson, 1.0);
        private Pen transparentPen = new Pen(Brushes.Transparent, 1.0);
        /// <summary>
        /// Placement on the 0–255 scale of the last right-click. mnuAddColor_Click uses it to
        /// position the new stop.
        /// </summary>
        private double newColorPosX;
        /// <summary>
        /// Working color range bounds in value units. Every conversion between color position and
        /// value uses them.
        /// </summary>
        private double mLowerBound;
        private double mUpperBound = 1.0;

        /// <summary>
        /// Copy of PaletteItems sorted by Position. The paletteItemIndex of every thumb indexes
        /// into this list, not into the property value.
        /// </summary>
        private List<PaletteItem> mPaletteItems;
        /// <summary>
        /// Set around code that changes the combo box selection, so
        /// cbxCommonPalettes_SelectionChanged does not load a palette from the database.
        /// </summary>
        private bool mIgnoreSelect = false;
        /// <summary>
        /// ID of the selected common palette; 0 means none.
        /// </summary>
        private int mPaletteID = 0;
        
        /// <summary>
        /// Dirty flags set by OnPropertyChanged. Update reads them and clears them only after a
        /// pass that was not suppressed.
        /// </summary>
        private bool mSuppressRender = false;
        private bool mUpdatedMinMaxHistogram = false;
        private bool mUpdatedColorRange = false;
        private bool mUpdatedPalette = false;
        private bool mUpdateInfoValueScale = false;
        /// <summary>
        /// The one open ColorPicker. KillWinPalette sets it to null before closing the window, so
        /// the Closed handlers see null and discard the choice.
        /// </summary>
        private ColorPicker mWinPalette;

        /// <summary>
        /// Follows the context menu's visibility, so MoreBtn_Click can toggle the menu open or
        /// closed.
        /// </summary>
        private bool mMenuOpen;
        #endregion members


        #region Constructors/(Dis)Assemblers

        public HistogramControl()
        {
            InitializeComponent();

            // Each thumb owns two visuals: a vertical line on the histogram surface and a marker
            // on the color bar surface. Both must be added to their surfaces to be drawn.
            lowerThumb = new ColorThumbItem(new DrawingVisual(), new DrawingVisual(), 0, Colors.Black);
            histogramSurface.AddVisual(lowerThumb.line);
            colorBarSurface.AddVisual(lowerThumb.visual);
            upperThumb = new ColorThumbItem(new DrawingVisual(), new DrawingVisual(), 255, Colors.White);
            histogramSurface.AddVisual(upperThumb.line);
            colorBarSurface.AddVisual(upperThumb.visual);
            mnuDeletePalette.IsEnabled = false;
            mnuSavePalette.IsEnabled = false;

            // This assignment goes through OnPropertyChanged and Update, which build the thumbs
            // for the default palette.
            PaletteItems = Palette.GetDefaultPaletteItems();

            // When the menu opens, this handler picks which menu items to show based on
            // mouseDownThumbItem.
            contextMenu.IsVisibleChanged += new DependencyPropertyChangedEventHandler(HandleContextMenuIsVisibleChanged);

            UpdateCommonPalettes();
            // Adjust context menu NameScope to that of the control
            NameScope.SetNameScope(contextMenu, NameScope.GetNameScope(this));
            // Thumb positions depend on the measured surface sizes, so every resize recomputes
            // them and redraws.
            SizeChanged += new SizeChangedEventHandler(HandleSizeChanged);
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(HandleIsVisibleChanged);
        }

        #endregion

        #region Methods

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // The field is copied before Update runs, so clearing SuppressRender immediately
            // flushes the pending flags.
            if (e.Property == SuppressRenderProperty)
            {
                mSuppressRender = SuppressRender;
                Update();
            }
            else if (e.Property == MinValueProperty)
            {
                mUpdatedMinMaxHistogram = true;
                Update();
            }
            else if (e.Property == MaxValueProperty)
            {
                mUpdatedMinMaxHistogram = true;
                Update();
            }
            else if (e.Property == HistogramProperty)
            {
                mUpdatedMinMaxHistogram = true;
                Update();
            }
            else if (e.Property == ColorRangeMinProperty)
            {
                mUpdatedColorRange = true;
                Update();
            }
            else if (e.Property == ColorRangeMaxProperty)
            {
                mUpdatedColorRange = true;
                Update();
            }
            else if (e.Property == PaletteItemsProperty)
            {
                mUpdatedPalette = true;
                Update();
            }
            else if (e.Property == InfoValueScaleProperty)
            {
                mUpdateInfoValueScale = true;
                Update();
            }
            else if (e.Property == FrameIDProperty)
            {
                //Setting the FrameID is a signal to the control that a new image has been loaded into the viewer.
                //Any previously selected common palette ID is no longer valid.
                //We set cbxCommonPalettes.SelectedIndex to -1 so that the sender of the property change event
                //will see the ComboBox reset.
                mIgnoreSelect = true;
                // mIgnoreSelect is set around this change so the selection handler returns without
                // loading a palette.
                cbxCommonPalettes.SelectedIndex = -1;
                mPaletteID = 0;
                mIgnoreSelect = false;
                mnuDeletePalette.IsEnabled = false;
                mnuSavePalette.IsEnabled = false;
            }
            else if (e.Property == DatabaseProperty)
            {
                // The list is reloaded with no selection kept. The handler is moved to the new
                // database, so a replaced database no longer refreshes this control.
                mPaletteID = 0;
                UpdateCommonPalettes();

                var oldSource = e.OldValue as VMImageDB;
                if (oldSource != null)
                {
                    oldSource.PropertyChanged -= HandleDatabasePropertyChanged;
                }

                var newSource = e.NewValue as VMImageDB;
                if (newSource != null)
                {
                    newSource.PropertyChanged += HandleDatabasePropertyChanged;
                }
            }
        }

        /// <summary>
        /// Reacts only to "IsUp" changes from the database currently assigned, and then reloads the
        /// common palettes with the selection cleared.
        /// </summary>
        private void HandleDatabasePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var source = sender as VMImageDB;

            // suports MVVM and Legacy Implementation mix.
            if (source != null && source == Database && e.PropertyName == "IsUp")
            {
                mPaletteID = 0;
                UpdateCommonPalettes();
            }
        }

        // Updates elements of the control whose properties signal that they should be updated.
        // Also suppresses updating until a full set of values has been reassigned in one of the public methods.
        private void Update()
        {
            // Returning here leaves the dirty flags set, so the skipped work is done by the next
            // pass that is not suppressed.
            if (mSuppressRender)
                return;

            // Example: MinValue 0, MaxValue 100, ColorRangeMin -5 and ColorRangeMax 150 give
            // mLowerBound 0 and mUpperBound 100. A lower bound above the upper one is not
            // corrected here.
            if (mUpdatedColorRange || mUpdatedMinMaxHistogram)
            {
                mLowerBound = ColorRangeMin;
                mUpperBound = ColorRangeMax;
                if (mLowerBound < MinValue || mLowerBound > MaxValue)
                    mLowerBound = MinValue;
                if (mUpperBound > MaxValue || mUpperBound < MinValue)
                    mUpperBound = MaxValue;
            }
            // With fewer than two stops, the end thumbs fall back to black and white and no inner
            // thumbs are made. Otherwise the end thumbs take the colors of the first and last
            // sorted stops.
            if (mUpdatedPalette)
            {
                mPaletteItems = PaletteItems != null ? PaletteItems.OrderBy(i => i.Position).ToList() : null;

                lowerThumb.color = Colors.Black;
                upperThumb.color = Colors.White;
                foreach (ColorThumbItem vis in additionalThumbs)
                {
                    histogramSurface.DeleteVisual(vis.line);
                    colorBarSurface.DeleteVisual(vis.visual);
                }
                additionalThumbs.Clear();

                if (mPaletteItems != null && mPaletteItems.Count >= 2)
                {
                    lowerThumb.paletteItemIndex = 0;
                    lowerThumb.color = ToColor(mPaletteItems.First());
                    upperThumb.paletteItemIndex = mPaletteItems.Count - 1;
                    upperThumb.color = ToColor(mPaletteItems.Last());
                    for (int i = 1; i < mPaletteItems.Count - 1; i++)
                    {
                        // Each inner thumb's color position is the stop's Position cast to byte,
                        // and its index refers to the sorted list.
                        var thumbItem = new ColorThumbItem(new DrawingVisual(), new DrawingVisual(), (byte)mPaletteItems[i].Position, ToColor(mPaletteItems[i]));
                        thumbItem.paletteItemIndex = i;
                        histogramSurface.AddVisual(thumbItem.line);
                        colorBarSurface.AddVisual(thumbItem.visual);
                        additionalThumbs.Add(thumbItem);

                        // The thumb being dragged is an old object that is no longer in
                        // additionalThumbs. A drag can move its stop past another one, so its
                        // index is re-linked by matching position to keep later moves editing the
                        // right item.
                        if (mouseDownThumbItem != null && mouseDownThumbItem.colorPos == mPaletteItems[i].Position)
                        {
                            mouseDownThumbItem.paletteItemIndex = i;
                        }
                    }
                }
            }

            if (mUpdatedColorRange || mUpdatedMinMaxHistogram || mUpdatedPalette)
            {
                // The unsorted property value is passed, together with the working bounds and the
                // full value range.
                HistogramImageSource = RENRIVAN.HstudioNG.UI.Functions.Hstudio.Histogram.DrawHistogram(
                    Histogram,PaletteItems,
                    mLowerBound, mUpperBound,
                    MinValue, MaxValue);

                DrawThumbs();
            }

            if (mUpdateInfoValueScale || mUpdatedMinMaxHistogram)
            {
                // Example: InfoValueScale 0.5, MinValue 10 and MaxValue 200 show "5" and "100 µm".
                lblMin.Content = (Math.Round(InfoValueScale * MinValue, 0)).ToString("0");
                lblMax.Content = (Math.Round(InfoValueScale * MaxValue, 0)).ToString("0") + " µm";
                lblCurrent.Visibility = InfoValueScale != 0 ? Visibility.Visible : Visibility.Collapsed;
                lblMax.Visibility = InfoValueScale != 0 ? Visibility.Visible : Visibility.Collapsed;
                lblMin.Visibility = InfoValueScale != 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            // Reaching this point means every flagged part has been redrawn, so all flags are
            // reset together.
            mUpdatedColorRange = false;
            mUpdatedMinMaxHistogram = false;
            mUpdatedPalette = false;
            mUpdateInfoValueScale = false; 
        }

        /// <summary>
        /// Rebuilds the combo box from the database's common palettes, with each item's Tag holding
        /// the PaletteID. It then re-selects mPaletteID quietly if it is still listed. The save and
        /// delete menu items are enabled only when that selection succeeds.
        /// </summary>
        private void UpdateCommonPalettes()
        {
            cbxCommonPalettes.Items.Clear();
            mnuDeletePalette.IsEnabled = false;
            mnuSavePalette.IsEnabled = false;

            // Return if there is no database instance or no palettes to show.
            if (Database?.Model.DB == null)
                return;

            var commonPalettes = Database.Model.DB.PIPalettes.GetCommonPalettes();
            if (commonPalettes != null)
            {
                foreach (var palette in commonPalettes)
                {
                    ComboBoxItem itemC = new ComboBoxItem();
                    itemC.Content = palette.Name;
                    itemC.Tag = palette.PaletteID;
                    cbxCommonPalettes.Items.Add(itemC);
                }
            }

            if (mPaletteID != 0)
            {
                foreach (ComboBoxItem itemC in cbxCommonPalettes.Items)
                {
                    if ((int)itemC.Tag == mPaletteID)
                    {
                        //Unlike other dependency properties, for which we update while not updating signaled dependency properties
                        //and suppressing update until all dependency properties are updated, this one can be immediately resolved.
                        //If we don't suppress, the update of PaletteItems will cause the selection in the combobox to be reset.
                        mIgnoreSelect = true;
                        cbxCommonPalettes.SelectedItem = itemC;
                        mIgnoreSelect = false;
                        mnuDeletePalette.IsEnabled = true;
                        mnuSavePalette.IsEnabled = true;
                        break;
                    }
                }
            }
        }

        private void HandleSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The sizes are truncated to whole pixels, and all later placement math uses these
            // cached values.
            colorbarWidth = (int)colorBarSurface.ActualWidth;
            histogramWidth = (int)histogramSurface.ActualWidth;
            histogramHeight = (int)histogramSurface.ActualHeight;
            if (colorbarWidth > histogramWidth)
                histogramPadding = (colorbarWidth - histogramWidth) / 2;

            // Markers are 4 px shorter than the bar and are placed at y = 2, which leaves a 2 px
            // margin above and below. Triangles are 14 px wide and rectangles 8 px.
            triangleSize = new Size(14.0, colorBarSurface.ActualHeight - 4.0);
            rectangleSize = new Size(8.0, colorBarSurface.ActualHeight - 4.0);
            DrawThumbs();
        }


        private Color ToColor(PaletteItem item)
        {
            // Palette stops carry no alpha, so the colors are always opaque.
            return Color.FromArgb(255, item.R, item.G, item.B);
        }



        // Draws thumbs in their current position, showing currently exhibited color value.
        // Uses PaletteItems to determine color at each position, with Black and White as ends of the range if sparse.
        // Does not update mLowerBound and mUpperBound from the thumbs, but these are referenced from thumbs in the
        // mouse event handlers.
        private void DrawThumbs()
        {
            // The end thumbs are drawn at color positions 0 and 255, so they always mark
            // mLowerBound and mUpperBound. Lines run down to histogramHeight - 2.
            DrawVerticalLine(lowerThumb.line, ColorToHistogramLinePlacement(0), histogramHeight - 2, blackPen);
            DrawRectangle(
                lowerThumb.visual,
                ColorToColorbarThumbPlacement(0, (int)rectangleSize.Width),
                rectangleSize,
                lowerThumb.highlighted ? greyPen : blackPen, 
                new SolidColorBrush(lowerThumb.color));

            DrawVerticalLine(upperThumb.line, ColorToHistogramLinePlacement(255), histogramHeight - 2, blackPen);
            DrawRectangle(
                upperThumb.visual,
                ColorToColorbarThumbPlacement(255, (int)rectangleSize.Width),
                rectangleSize, 
                upperThumb.highlighted ? greyPen : blackPen, 
                new SolidColorBrush(upperThumb.color));

            // Inner stops are drawn as triangles at their own color positions, with the grey pen
            // when highlighted.
            foreach (ColorThumbItem vis in additionalThumbs)
            {
                DrawVerticalLine(vis.line, ColorToHistogramLinePlacement(vis.colorPos), histogramHeight - 2, blackPen);
                DrawTriangle(
                    vis.visual,
                    ColorToColorbarThumbPlacement(vis.colorPos, (int)triangleSize.Width),
                    triangleSize,
                    vis.highlighted ? greyPen : blackPen,
                    new SolidColorBrush(vis.color));
            }
        }

        /// <summary>
        /// Example: bounds 20..80, MinValue 0, MaxValue 100 and color position 128 give the value
        /// 128/255*60+20 ≈ 50.1, placement ≈ 127.8, and x ≈ 255.6 on a histogram 512 px wide.
        /// </summary>
        private Point ColorToHistogramLinePlacement(int colorPosition)
        {
            double phase = ColPosToPhase((byte)colorPosition);
            double phasePlacement = PhaseValueToPlacement(phase);
            return new Point((phasePlacement / 256.0) * histogramWidth, 0);
        }

        /// <summary>
        /// Uses the same x as the histogram line, shifted by the padding and by half the thumb
        /// width so the marker is centred on the line, with y fixed at 2.
        /// </summary>
        private Point ColorToColorbarThumbPlacement(int colorPosition, int thumbWidth)
        {
            double phase = ColPosToPhase((byte)colorPosition);
            double phasePlacement = PhaseValueToPlacement(phase);
            return new Point(histogramPadding + (phasePlacement / 256.0) * histogramWidth - thumbWidth / 2.0, 2.0);
        }

        /// <summary>
        /// Linear and not clamped: MinValue maps to 0 and MaxValue maps to 255.
        /// </summary>
        private double PhaseValueToPlacement(double phaseValuePar)
        {
            return 255.0 * (phaseValuePar - MinValue) / (MaxValue - MinValue);
        }

        /// <summary>
        /// Clamps the placement to 0..255 before the inverse mapping, so a pointer beyond either
        /// edge gives MinValue or MaxValue. Example: 300 becomes 255, which gives MaxValue.
        /// </summary>
        private double PlacementToPhaseValue(double placementValuePar)
        {
            if (placementValuePar < 0.0)
                placementValuePar = 0.0;
            else if (placementValuePar > 255.0)
                placementValuePar = 255.0;

            return (placementValuePar / 255.0) * (MaxValue - MinValue) + MinValue;
        }

        /// <summary>
        /// Maps byte 0 to mLowerBound and byte 255 to mUpperBound, and keeps the result within the
        /// bounds.
        /// </summary>
        private double ColPosToPhase(byte colPos)
        {
            double phase = (colPos / 255.0) * (mUpperBound - mLowerBound) + mLowerBound;
            if (phase < mLowerBound)
                return mLowerBound;
            if (phase > mUpperBound)
                return mUpperBound;
            return phase;
        }

        /// <summary>
        /// Inverse of ColPosToPhase, truncated by the byte cast. Example: bounds 20..80 and value
        /// 50 give 30/60*255 = 127.5, which becomes 127. Callers clamp the value to the bounds
        /// first.
        /// </summary>
        private byte PhaseToColPos(double phaseValuePosPar)
        {
            return (byte)(((phaseValuePosPar - mLowerBound) / (mUpperBound - mLowerBound)) * 255.0);
        }

        /// <summary>
        /// RenderOpen replaces the visual's previous content, so redrawing a thumb never piles up
        /// old drawings.
        /// </summary>
        private void DrawRectangle(DrawingVisual visual, Point topLeft, Size size, Pen linePen, Brush fillBrush)
        {
            if (visual == null)
                return;

            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(fillBrush, linePen, new Rect(topLeft, size));
            }
        }

        /// <summary>
        /// Only the x of position is used, and the line always runs from y 0 down to length.
        /// </summary>
        private void DrawVerticalLine(DrawingVisual visual, Point position, int length, Pen linePen)
        {
            if (visual == null)
                return;

            var start = new Point(position.X, 0.0);
            var end = new Point(position.X, length);
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawLine(linePen, start, end);
            }
        }

        /// <summary>
        /// The apex sits at the top centre and the base spans the full width at the bottom, so the
        /// triangle points up toward the histogram line.
        /// </summary>
        private void DrawTriangle(DrawingVisual visual, Point topLeft, Size size, Pen linePen, Brush fillBrush)
        {
            if (visual == null)
                return;

            var apex = new Point(topLeft.X + size.Width / 2.0, topLeft.Y);
            var geometry = new StreamGeometry();
            StreamGeometryContext ctx = geometry.Open();
            ctx.BeginFigure(apex, true, true);
            ctx.LineTo(new Point(topLeft.X + size.Width, topLeft.Y + size.Height), true, false);
            ctx.LineTo(new Point(topLeft.X, topLeft.Y + size.Height), true, false);
            ctx.Close();

            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawGeometry(fillBrush, linePen, geometry);
            }
        }

        private void colorBarSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Picks the thumb whose marker is hit. FindColorThumbItemForVisual returns null when
            // no thumb is hit, so a click on empty bar starts no drag.
            var pos = e.GetPosition(colorBarSurface);

            mouseDownThumbItem = FindColorThumbItemForVisual(colorBarSurface.GetVisual(pos));
        }

        private void colorBarSurface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            mouseDownThumbItem = null;
        }

        private void colorBarSurface_MouseMove(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(colorBarSurface);

            // Example: padding 2, histogramWidth 300 and x 152 give (150/300)*255 = 127.5,
            // truncated to 127.
            int placementValue = (int)(((p.X - histogramPadding) / histogramWidth) * 255d);

            // The label shows the value under the pointer times InfoValueScale, with one decimal.
            double phaseValue = InfoValueScale *  PlacementToPhaseValue(placementValue);

            lblCurrent.Content = (Math.Round(phaseValue, 1)).ToString("0.0");

            //Restate Clamped to MinValue/MaxValue
            if(mouseDownThumbItem != null && Mouse.LeftButton == MouseButtonState.Pressed)
            {
                double valueToPlacement = PlacementToPhaseValue(placementValue);

                // End thumbs move the range bounds. The lower bound may not pass the upper one and
                // the reverse, and writing ColorRangeMin or ColorRangeMax triggers Update to
                // redraw.
                if(mouseDownThumbItem == lowerThumb || mouseDownThumbItem == upperThumb)
                {
                    if(valueToPlacement < MinValue)
                        valueToPlacement = MinValue;
                    if(valueToPlacement > MaxValue)
                        valueToPlacement = MaxValue;

                    if(mouseDownThumbItem == lowerThumb)
                    {
                        mLowerBound = valueToPlacement;
                        if(mLowerBound > mUpperBound)
                            mLowerBound = mUpperBound;
                        ColorRangeMin = (float)mLowerBound;    
                    }
                    else
                    {
                        mUpperBound = valueToPlacement;
                        if(mUpperBound < mLowerBound)
                            mUpperBound = mLowerBound;
                        ColorRangeMax = (float)mUpperBound;    
                    }
                }
                else
                {
                    // Inner stops stay within the current bounds. The new byte position is written
                    // both to the thumb and to the stop, so the re-link in Update can find the
                    // thumb again.
                    if(valueToPlacement < mLowerBound)
                        valueToPlacement = mLowerBound;
                    if(valueToPlacement > mUpperBound)
                        valueToPlacement = mUpperBound;

                    var item = mPaletteItems[mouseDownThumbItem.paletteItemIndex];
                    item.Position = mouseDownThumbItem.colorPos = PhaseToColPos(valueToPlacement);
                    mPaletteItems[mouseDownThumbItem.paletteItemIndex] = item;

                    //We set the property (even if we've set the object, we're changing the instance in the list)
                    PaletteItems = mPaletteItems;
                }
                // While dragging, the hover highlight is left as it is.
                return;
            }

            var thumb = FindColorThumbItemForVisual(colorBarSurface.GetVisual(p));
            // The thumbs are redrawn only when the hovered thumb changes, not on every mouse move.
            if(hoverThumbItem != thumb)
            {
                if(hoverThumbItem != null && hoverThumbItem != thumb)
                    hoverThumbItem.highlighted = false;
                hoverThumbItem = thumb;
                
                if(hoverThumbItem != null)
                    hoverThumbItem.highlighted = true;
                DrawThumbs();
            }
        }

        private void colorBarSurface_MouseLeave(object sender, MouseEventArgs e)
        {
            CancelHighlightedVisual();
        }

        private void KillWinPalette()
        {
            if (mWinPalette != null)
            {
                // The field is cleared before Close, so the Closed handler that Close raises sees
                // null and applies nothing.
                var p = mWinPalette;
                mWinPalette = null;
                p.Close();
            }
        }

        /// <summary>
        /// Opens a picker that starts with the thumb's color. The thumb is captured locally because
        /// mouseDownThumbItem may change before the window closes.
        /// </summary>
        private void mnuChangeColor_Click(object sender, RoutedEventArgs e)
        {
            if (mouseDownThumbItem == null)
                return;

            KillWinPalette();
            var thumb = mouseDownThumbItem;
            mWinPalette = new ColorPicker(thumb.color);
            mWinPalette.Closed += (s, ee) =>
                {
                    if (mWinPalette == null)
                        return; //If the menu is closed by closing context menu, the window is already closed.

                    // The color is applied only if a color was chosen and the captured thumb still
                    // belongs to this control with an index inside the current list.
                    if (mWinPalette.Color != null && mPaletteItems != null
                        && (thumb == lowerThumb || thumb == upperThumb || additionalThumbs.Contains(thumb))
                        && thumb.paletteItemIndex < mPaletteItems.Count) 
                    {
                        var colorValue = (Color) mWinPalette.Color;
                        thumb.color = colorValue;

                        var item = mPaletteItems[thumb.paletteItemIndex];
                        item.R = colorValue.R;
                        item.G = colorValue.G;
                        item.B = colorValue.B;
                        mPaletteItems[thumb.paletteItemIndex] = item;
                        // A copy is assigned so the property gets a new instance, which runs
                        // Update.
                        PaletteItems = new List<PaletteItem>(mPaletteItems);
                    }
                    mouseDownThumbItem = null;
                };
            mWinPalette.Show();
        }

        private void mnuDeleteColor_Click(object sender, RoutedEventArgs e)
        {
            if (mouseDownThumbItem == null)
                return;

            KillWinPalette();
            // End thumbs cannot be removed; only inner stops are deleted by their sorted index.
            if (mouseDownThumbItem != lowerThumb && mouseDownThumbItem != upperThumb)
            {
                mPaletteItems.RemoveAt(mouseDownThumbItem.paletteItemIndex);
                PaletteItems = new List<PaletteItem>(mPaletteItems);
            }
            mouseDownThumbItem = null;
        }

        private ColorThumbItem FindColorThumbItemForVisual(DrawingVisual visual)
        {
            // Returns null when the visual belongs to no thumb, including when it is null.
            if (visual == lowerThumb.visual)
                return lowerThumb;
            if (visual == upperThumb.visual)
                return upperThumb;
            return additionalThumbs.FirstOrDefault(t => t.visual == visual);
        }

        private void CancelHighlightedVisual()
        {
            // Only clears the highlight flag and redraws; hoverThumbItem keeps its reference.
            if (hoverThumbItem != null)
            {
                hoverThumbItem.highlighted = false;
                DrawThumbs();
            }
        }

        private void colorBarSurface_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var widthPos = e.GetPosition(histogramSurface);
            // The position is taken relative to the histogram surface, so the padding is not
            // subtracted here.
            newColorPosX = (widthPos.X / histogramWidth) * 255d;
            // Whether a thumb is hit decides which items the context menu offers.
            mouseDownThumbItem = FindColorThumbItemForVisual(colorBarSurface.GetVisual(e.GetPosition(colorBarSurface)));

        }

        private void HandleContextMenuIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            mMenuOpen = (bool)e.NewValue;
            // With no thumb picked, only Add is shown. With a thumb picked, Change and Delete are
            // shown, and Delete is disabled for the end thumbs.
            if (mMenuOpen)
            {
                if (mouseDownThumbItem == null)
                {
                    mnuAddColor.Visibility = System.Windows.Visibility.Visible;
                    mnuDeleteColor.Visibility = System.Windows.Visibility.Collapsed;
                    mnuChangeColor.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    mnuAddColor.Visibility = System.Windows.Visibility.Collapsed;
                    mnuChangeColor.Visibility = System.Windows.Visibility.Visible;
                    mnuDeleteColor.Visibility = System.Windows.Visibility.Visible;
                    mnuDeleteColor.IsEnabled = ((mouseDownThumbItem != lowerThumb) && (mouseDownThumbItem != upperThumb));
                }
            }
        }

        /// <summary>
        /// When the picker closes with a color, a stop is added at the last right-click position.
        /// </summary>
        private void mnuAddColor_Click(object sender, RoutedEventArgs e)
        {
            KillWinPalette();
            mWinPalette = new ColorPicker(null);
            mWinPalette.Closed += (s,ee) =>
                {
                    if (mWinPalette == null)
                        return; //If the menu is closed by closing context menu, the window is already closed.

                    if (mWinPalette.Color != null)
                    {
                        var colorValue = (Color) mWinPalette.Color;

                        var placement = (int) newColorPosX;
                        double phase = PlacementToPhaseValue(placement);
                        byte colPos;
                        // A stop at or beyond a bound is nudged one step inward so it does not sit
                        // on an end stop: at the lower bound it goes to position 0 + 1 = 1, and at
                        // the upper bound to 255 - 1 = 254.
                        if (phase <= mLowerBound)
                            colPos = (byte)(PhaseToColPos(mLowerBound) + 1);
                        else if (phase >= mUpperBound)
                            colPos = (byte)(PhaseToColPos(mUpperBound) - 1);
                        else colPos = PhaseToColPos(phase);
                        // The item is added to the working list, and then a copy is assigned so
                        // Update rebuilds the thumbs.
                        RENRIVAN.HstudioNG.UI.Functions.Hstudio.Palette.AddPaletteItem(new PaletteItem(colorValue, colPos), mPaletteItems);
                        PaletteItems = new List<PaletteItem>(mPaletteItems);
                    } 
                };
            mWinPalette.Show();
        }

        private void histogramSurface_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(histogramSurface);
            newColorPosX = (pos.X / histogramWidth) * 255d;
            // A right-click on the histogram never targets a thumb, so the menu offers only Add.
            mouseDownThumbItem = null;
        }

        private void cbxCommonPalettes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic selection changes and a missing database load nothing. A cleared
            // selection keeps the current palette.
            if (mIgnoreSelect)
                return;

            if (Database?.Model.DB == null)
                return;

            if (cbxCommonPalettes.SelectedItem != null)
            {
                //This will always be an int, as all item tags were set to mPaletteID.
                mPaletteID = (int)((ComboBoxItem)cbxCommonPalettes.SelectedItem).Tag;
                PaletteItems = Palette.GetPaletteItems(Database.Model, mPaletteID);
                mnuDeletePalette.IsEnabled = true;
                mnuSavePalette.IsEnabled = true;
            }
        }

        private void mnuSavePalette_Click(object sender, RoutedEventArgs e)
        {
            KillWinPalette();

            if (Database?.Model.DB == null)
                return;

            // Writes the current sorted stops under the selected palette ID.
            Palette.SavePaletteItems(Database.Model, mPaletteItems, mPaletteID);
        }

        private void mnuSaveAsPalette_Click(object sender, RoutedEventArgs e)
        {
            KillWinPalette();

            if (Database?.Model.DB == null)
                return;

            if (mPaletteItems != null)
            {
                // Saves under a name typed by the user. A name that matches an existing common
                // palette asks before overwriting, and that palette is selected afterwards whether
                // or not it was overwritten. A new name creates a common palette (Common = 1)
                // first.
                var itemsToSave = mPaletteItems;
                int paletteID = 0;
                var window = new EnterStringWindow();
                var result = window.ShowDialog();
                if (result == true)
                {
                    string paletteName = window.GetName();
                    bool exists = false;

                    var palettes = Database.Model.DB.PIPalettes.GetCommonPalettes();
                    if (palettes != null)
                    {
                        foreach (var palette in palettes)
                        {
                            if (palette.Name != null && palette.Name.Equals(paletteName))
                            {
                                var messageBoxWindow = new MessageBox("File exists", "A palette with the name " + paletteName + " exists. Do you wish to overwrite it?");
                                messageBoxWindow.SetSelectionMode();
                                result = messageBoxWindow.ShowDialog();
                                if (result == true)
                                {
                                    RENRIVAN.HstudioNG.UI.Functions.Hstudio.Palette.SavePaletteItems(Database.Model, itemsToSave, palette.PaletteID);
                                }
                                exists = true;
                                paletteID = palette.PaletteID;
                            }
                        }
                    }
                    if (!exists)
                    {
                        var newPalette = new PIPalette();
                        newPalette.Common = 1;
                        newPalette.Name = paletteName;
                        paletteID = Database.Model.DB.PIPalettes.Add(newPalette);
                        RENRIVAN.HstudioNG.UI.Functions.Hstudio.Palette.SavePaletteItems(Database.Model, itemsToSave, paletteID);

                    }

                    // Selecting the saved palette here is not done under mIgnoreSelect, so the
                    // selection handler reloads its stops from the database.
                    if (paletteID != 0)
                    {
                        UpdateCommonPalettes();

                        foreach (ComboBoxItem itemC in cbxCommonPalettes.Items)
                        {
                            if ((int)itemC.Tag == paletteID)
                                cbxCommonPalettes.SelectedItem = itemC;
                        }
                    }
                }
            }
        }

        private void mnuDeletePalette_Click(object sender, RoutedEventArgs e)
        {
            KillWinPalette();

            if (Database?.Model.DB == null)
                return;

            //This will always be an int, as all item tags were set to mPaletteID.
            if (cbxCommonPalettes.SelectedItem != null)
                mPaletteID = (int)((ComboBoxItem)cbxCommonPalettes.SelectedItem).Tag;

            if (mPaletteID != 0)
            {
                // The palette record is kept but marked with Common = -1 and updated, and then its
                // stops are removed one by one.
                PIPalette palette = Database.Model.DB.PIPalettes.GetPaletteByPaletteID(mPaletteID);
                palette.Common = -1;
                Database.Model.DB.PIPalettes.Update(palette);
                var paletteItems = RENRIVAN.HstudioNG.UI.Functions.Hstudio.Palette.GetPaletteItems(Database.Model, mPaletteID);
                // The loop relies on RemovePaletteItem returning a list that no longer holds the
                // removed item, so the count falls to zero.
                while (paletteItems.Count > 0)
                {
                    var pItem = paletteItems.ElementAt(0);
                    var color = Color.FromArgb(255, pItem.R, pItem.G, pItem.B);
                    paletteItems = RENRIVAN.HstudioNG.UI.Functions.Hstudio.Palette.RemovePaletteItem((byte) pItem.Position, color, paletteItems);
                }
            }
            UpdateCommonPalettes();
        }

        private void mnuRescaleMaxMin_Click(object sender, RoutedEventArgs e)
        {
            KillWinPalette();
            
            //Avoid sending this change as 2 updates
            mSuppressRender = true;
            ColorRangeMin = 0;
            ColorRangeMax = MaxValue;
            mSuppressRender = false;
            Update();
        }

        private void MoreBtn_Click(object sender, RoutedEventArgs e)
        {
            // Uses the tracked state instead of IsOpen, so each click toggles the menu.
            contextMenu.IsOpen = !mMenuOpen;
        }

        private void HandleIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Shown again: reload the palette list. Hidden: close any open picker.
            if ((bool)e.NewValue)
            {
                UpdateCommonPalettes();
                return;
            }

            KillWinPalette();
        }

        #endregion

        #region ColorThumbItem Helper Class

        // Thumb on the color bar together with its marker line in the histogram
        public class ColorThumbItem
        {
            /// <summary>
            /// paletteItemIndex indexes the sorted mPaletteItems. visual is the marker on the color
            /// bar and line is the marker on the histogram. colorPos is the 0–255 position between
            /// the working bounds.
            /// </summary>
            public int paletteItemIndex;
            public DrawingVisual visual;
            public DrawingVisual line;
            public byte colorPos;
            public Color color;
            public bool highlighted;

            public ColorThumbItem(DrawingVisual vis, DrawingVisual linePar, byte pos, Color col)
            {
                visual = vis;
                line = linePar;
                colorPos = pos;
                color = col;
            }
        }

        #endregion
    }
}
