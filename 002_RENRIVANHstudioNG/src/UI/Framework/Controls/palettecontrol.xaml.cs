/*
 * Shows a vertical gradient slider with one draggable pin per palette color, plus a hatched bar to
 * its left that marks an image value range. When Palette is set, or reports a relevant change, the
 * control copies its RangeMin, RangeMax and items into a working list, rebuilds the pins and
 * redraws. Dragging a pin changes its value, rescales every item's byte position to the new lowest
 * and highest pin, keeps the list sorted by position and pushes it back through SetColoring. The
 * context menu adds, recolors or deletes items through a ColorPicker window. Pins hold an Index
 * into the shared working list, so every reorder or removal must reassign those indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RENRIVAN.UIBase;
using RENRIVAN.Common;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Framework.Controls
{
    /// <summary>
    /// Interaction logic for PaletteControl.xaml
    /// </summary>
    public partial class PaletteControl : UserControl
    {
        #region Dependency properties

        /// <summary>
        /// The view model being edited. Setting it moves the PropertyChanged subscription from the
        /// old object to the new one and reloads the working copy (see OnPropertyChanged).
        /// </summary>
        public static readonly DependencyProperty PaletteProperty =
            DependencyProperty.Register("Palette", typeof(VMPaletteColoring), typeof(PaletteControl));

        public VMPaletteColoring Palette
        {
            get => (VMPaletteColoring)GetValue(PaletteProperty);
            set => SetValue(PaletteProperty, value);
        }


        /// <summary>
        /// Set true while a pin is being dragged in MouseMove. Set false on left-button release,
        /// right-click, mouse leave, or a move without the left button.
        /// </summary>
        public static readonly DependencyProperty IsChangingColoringProperty =
            DependencyProperty.Register("IsChangingColoring", typeof(bool), typeof(PaletteControl));

        public bool IsChangingColoring
        {
            get => (bool)GetValue(IsChangingColoringProperty);
            set => SetValue(IsChangingColoringProperty, value);
        }


        /// <summary>
        /// Low end of the value span that maps onto the full slider height; the high end is
        /// ColorRangeLimitHigh. Pins are clamped to this span, and gradient offsets are measured
        /// against it. With the defaults -0.25 and 1.25, a pin at 0.5 sits at offset (0.5+0.25)/1.5
        /// = 0.5, the middle of the slider.
        /// </summary>
        public static readonly DependencyProperty ColorRangeLimitLowProperty =
            DependencyProperty.Register("ColorRangeLimitLow",
                typeof(double),
                typeof(PaletteControl),
                new FrameworkPropertyMetadata(-0.25));

        public double ColorRangeLimitLow
        {
            get => (double)GetValue(ColorRangeLimitLowProperty);
            set => SetValue(ColorRangeLimitLowProperty, value);
        }


        public static readonly DependencyProperty ColorRangeLimitHighProperty =
            DependencyProperty.Register("ColorRangeLimitHigh",
                typeof(double),
                typeof(PaletteControl),
                new FrameworkPropertyMetadata(1.25));

        public double ColorRangeLimitHigh
        {
            get => (double)GetValue(ColorRangeLimitHighProperty);
            set => SetValue(ColorRangeLimitHighProperty, value);
        }


        /// <summary>
        /// ImageRangeLow and ImageRangeHigh bound the hatched bar. A change to either redraws only
        /// that bar.
        /// </summary>
        public static readonly DependencyProperty ImageRangeLowProperty =
            DependencyProperty.Register("ImageRangeLow", typeof(double), typeof(PaletteControl));

        public double ImageRangeLow
        {
            get => (double)GetValue(ImageRangeLowProperty);
            set => SetValue(ImageRangeLowProperty, value);
        }


        public static readonly DependencyProperty ImageRangeHighProperty =
            DependencyProperty.Register("ImageRangeHigh", typeof(double), typeof(PaletteControl));

        public double ImageRangeHigh
        {
            get => (double)GetValue(ImageRangeHighProperty);
            set => SetValue(ImageRangeHighProperty, value);
        }


        /// <summary>
        /// When non-zero, the drag tooltip shows RangePos times this factor with a "μm" suffix. At
        /// zero it shows the raw value with two decimals.
        /// </summary>
        public static readonly DependencyProperty ImageUmPerValueScaleProperty =
            DependencyProperty.Register("ImageUmPerValueScale", typeof(double), typeof(PaletteControl));

        public double ImageUmPerValueScale
        {
            get => (double)GetValue(ImageUmPerValueScaleProperty);
            set => SetValue(ImageUmPerValueScaleProperty, value);
        }
        
        #endregion


        #region Member variables

        /// <summary>
        /// These three visuals are added to the canvas in the constructor. Each pin adds its own
        /// visual later, in the VMColorPin constructor.
        /// </summary>
        private DrawingVisual mBackgroundVisual;
        private DrawingVisual mColorSliderVisual;
        private DrawingVisual mImageRangeVisual;

        private Pen mBlackPen = new Pen(Brushes.Black, 1);
        private Pen mGrayPen = new Pen(Brushes.Gray, 1);

        /// <summary>
        /// Gap above and below the slider, and the slider's width. GetSliderRect and
        /// DrawColorSlider do nothing when the grid is narrower than the width or shorter than
        /// twice the margin.
        /// </summary>
        private double mSliderMarginUpDown = 12.0;
        private double mSliderWidth = 10.0;

        /// <summary>
        /// Holds one pin per item of mPaletteItemList. Each pin keeps the same list reference and
        /// its item's index in it.
        /// </summary>
        private List<VMColorPin> mColorPins;
        /// <summary>
        /// mDragPin is the pin under the left button. mEditPin is the right-clicked pin, and it is
        /// cleared when the context menu hides.
        /// </summary>
        private VMColorPin mDragPin;
        private VMColorPin mEditPin;
        private ColorPicker mColorPickerWindow;
        /// <summary>
        /// Cached by DrawColorSlider and used by pin Draw and MoveTo. After a resize it is current
        /// only once Redraw has run.
        /// </summary>
        private Rect mSliderRect;
        /// <summary>
        /// Right-click position. A color added from the menu is placed here.
        /// </summary>
        private Point mAddPoint;

        private bool mMenuOpen;

        /// <summary>
        /// The value range that item byte positions 0..255 map onto. After each pin change it is
        /// recomputed from the extreme pins, so the lowest pin gets position 0 and the highest gets
        /// 255.
        /// </summary>
        private double mColorRangeMin;
        private double mColorRangeMax;

        /// <summary>
        /// Working copy of the palette items. It is replaced by a new list on every reload, so
        /// RecreateColorPins must run afterwards to give the pins the new reference.
        /// </summary>
        private List<PaletteItem> mPaletteItemList;

        /// <summary>
        /// Delete is offered only while the list has more items than this, so the menu cannot take
        /// the palette below two colors.
        /// </summary>
        private int mMinColors = 2;

        #endregion

        #region Construction

        public PaletteControl()
        {
            InitializeComponent();

            mBackgroundVisual = new DrawingVisual();
            mColorSliderVisual = new DrawingVisual();
            mImageRangeVisual = new DrawingVisual();

            mColorPins = new List<VMColorPin>();
            mPaletteItemList = new List<PaletteItem>();

            // Lets the control show or hide menu entries each time the menu opens, based on
            // whether a pin was right-clicked.
            contextMenu.IsVisibleChanged += HandleContextMenuIsVisibleChanged;

            drawingCanvasObjects.AddVisual(mBackgroundVisual);
            drawingCanvasObjects.AddVisual(mColorSliderVisual);
            drawingCanvasObjects.AddVisual(mImageRangeVisual);
        }

        #endregion

        #region UserControl base class members

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Unsubscribing stops a palette that is no longer shown from triggering reloads.
            // Setting Palette to null only unsubscribes; the old pins and list stay until a new
            // palette arrives.
            if (e.Property == PaletteProperty)
            {
                if (e.OldValue is VMPaletteColoring oldProfile)
                {
                    oldProfile.PropertyChanged -= HandlePalettePropertyChanged;
                }

                if (e.NewValue is VMPaletteColoring newProfile)
                {
                    newProfile.PropertyChanged += HandlePalettePropertyChanged;
                    this.mColorRangeMin = newProfile.RangeMin;
                    this.mColorRangeMax = newProfile.RangeMax;
                    // Copying means drag edits change only this list until SetColoringToVMPalette
                    // passes it to the palette.
                    this.mPaletteItemList = new List<PaletteItem>(newProfile.PaletteItems);

                    RecreateColorPins();
                    Redraw();
                }
            }
            else if (e.Property == ColorRangeLimitLowProperty ||
                e.Property == ColorRangeLimitHighProperty)
            {
                Redraw();
            }
            else if (e.Property == ImageRangeLowProperty ||
                e.Property == ImageRangeHighProperty)
            {
                DrawImageRange();
            }
        }

        #endregion

        #region Drawing

        /// <summary>
        /// Places the slider at 7/12 of the free width, leaving room on the left for the image bar
        /// and on the right for the pins. Example: a 130×300 grid gives x = 120·7/12 = 70, y = 12,
        /// width 10, height 276. A grid that is too small gives a zero-sized Rect.
        /// </summary>
        private Rect GetSliderRect()
        {
            if (gridMain.ActualWidth < mSliderWidth || gridMain.ActualHeight < 2.0 * mSliderMarginUpDown)
            {
                return new Rect();
            }
            else
            {
                return new Rect(
                    (gridMain.ActualWidth - mSliderWidth) * 7.0 / 12.0,
                    mSliderMarginUpDown,
                    mSliderWidth,
                    gridMain.ActualHeight - 2.0 * mSliderMarginUpDown);
            }
        }

        /// <summary>
        /// Painting with Transparent rather than a null brush makes the whole area hit-testable in
        /// WPF, so mouse events reach the canvas between the pins.
        /// </summary>
        private void DrawBackground()
        {
            Rect rect = new Rect(0, 0, gridMain.ActualWidth, gridMain.ActualHeight);
            using (DrawingContext dc = mBackgroundVisual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.Transparent, null, rect);
            }
        }

        private void DrawColorSlider()
        {
            if (gridMain.ActualWidth < mSliderWidth || gridMain.ActualHeight < 2.0 * mSliderMarginUpDown)
            {
                return;
            }

            // StartPoint at y=1 and EndPoint at y=0 run the gradient bottom to top, so offset 0 is
            // the slider's bottom edge at ColorRangeLimitLow.
            LinearGradientBrush sliderColorBrush = new LinearGradientBrush()
            {
                StartPoint = new Point(0.5, 1.0),
                EndPoint = new Point(0.5, 0.0)
            };

            foreach (VMColorPin p in mColorPins)
            {
                GradientStop gradientStop = new GradientStop();
                gradientStop.Color = p.PaletteColor;
                gradientStop.Offset = (p.RangePos - ColorRangeLimitLow) / (ColorRangeLimitHigh - ColorRangeLimitLow);
                sliderColorBrush.GradientStops.Add(gradientStop);
            }

            // The cached rect is refreshed here, so in Redraw this method must run before
            // DrawAllColorPins.
            mSliderRect = GetSliderRect();
            using (DrawingContext dc = mColorSliderVisual.RenderOpen())
            {
                dc.DrawRectangle(sliderColorBrush, mBlackPen, mSliderRect);
            }
        }

        /// <summary>
        /// Maps values to y at rect.Height divided by the limit span in pixels per value, with
        /// higher values nearer the top. Example: slider top 12, height 276, limits -0.25..1.25
        /// give 184 px per value. An image range of 0..1 then gives a top of 12 + 0.25·184 = 58 and
        /// a bottom of 58 + 184 = 242.
        /// </summary>
        private void DrawImageRange()
        {
            if (ImageRangeLow >= ImageRangeHigh ||
                ColorRangeLimitLow >= ColorRangeLimitHigh)
            {
                return;
            }

            Rect rect = GetSliderRect();
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return;
            }

            double mPixelsPerValue = rect.Height / (ColorRangeLimitHigh - ColorRangeLimitLow);
            double mImageRangeWidth = 10;
            double mColorSliderGap = 7;

            double x = rect.Left - mColorSliderGap - mImageRangeWidth;
            double y = rect.Top + (ColorRangeLimitHigh - ImageRangeHigh) * mPixelsPerValue;
            double imageSliderBottomY = y + (ImageRangeHigh - ImageRangeLow) * mPixelsPerValue;
            // This is the y of value 0 on the slider scale and does not depend on ImageRangeLow.
            // In the example above it is 12 + 1.25·184 = 242.
            double imageRangeLowY = rect.Top + ColorRangeLimitHigh * mPixelsPerValue;

            // Clips the bar to the slider. If the whole image range lies outside the limits, the
            // bottom ends up above the top and nothing is drawn.
            if (y < rect.Top)
            {
                y = rect.Top;
            }
            if (imageSliderBottomY > rect.Bottom)
            {
                imageSliderBottomY = rect.Bottom;
            }
            if (imageSliderBottomY < y)
            {
                return;
            }

            // Starts 17 units left of the slider and is 7 wide, so its right edge lies 10 units
            // left of the slider.
            Rect imageRangeRect = new Rect(x, y, mColorSliderGap, imageSliderBottomY - y);

            // An absolute-mapped 4×4 diagonal gradient, repeated, with a hard switch at 0.75. It
            // draws diagonal stripes, three parts white to one part gray.
            LinearGradientBrush grayHatch = new LinearGradientBrush(new GradientStopCollection()
            {
                new GradientStop(Colors.White, 0.0),
                new GradientStop(Colors.White, 0.75),
                new GradientStop(Colors.Gray, 0.75),
                new GradientStop(Colors.Gray, 1.0)
            })
            { MappingMode = BrushMappingMode.Absolute };
            grayHatch.StartPoint = new Point(0.0, 0.0);
            grayHatch.EndPoint = new Point(4.0, 4.0);
            grayHatch.SpreadMethod = GradientSpreadMethod.Repeat;

            DpiScale dpiScale = VisualTreeHelper.GetDpi(this);
            using (DrawingContext dc = mImageRangeVisual.RenderOpen())
            {
                dc.DrawRectangle(grayHatch, new Pen(new SolidColorBrush(Colors.Gray), 0.75), imageRangeRect);
                // A horizontal guideline at the line's y snaps the dashed line to device pixels so
                // it stays sharp. The line runs from 7 units left of the bar to 3 units left of
                // the slider.
                dc.PushGuidelineSet(new GuidelineSet(null, new[] { imageRangeLowY }));
                dc.DrawLine(
                    new Pen(new SolidColorBrush(Colors.Black), 1.5) { DashStyle = DashStyles.Dash },
                    new Point(imageRangeRect.Left - 7, imageRangeLowY),
                    new Point(rect.Left - 3, imageRangeLowY));
            }
        }

        private void DrawAllColorPins()
        {
            foreach (VMColorPin pin in mColorPins)
            {
                // The limits are copied on every draw so pins follow changes to the limit
                // properties without being rebuilt.
                pin.RangeLimitLow = ColorRangeLimitLow;
                pin.RangeLimitHigh = ColorRangeLimitHigh;
                pin.Draw(mSliderRect);
            }
        }

        private void RecreateColorPins()
        {
            // Old pin visuals are removed from the canvas before the list is cleared, because each
            // pin owns a visual that the canvas would otherwise keep drawing.
            foreach (VMColorPin pin in mColorPins)
            {
                pin.RemoveVisual();
            }
            mColorPins.Clear();

            foreach (PaletteItem paletteItem in mPaletteItemList)
            {
                // Each pin's value comes from its item's byte position through the current range.
                // Example: range 0..1.25 and position 204 give 204/255·1.25 = 1.0.
                mColorPins.Add(new VMColorPin(drawingCanvasObjects, mPaletteItemList, mPaletteItemList.IndexOf(paletteItem), PalettePosToRangePos((byte)paletteItem.Position))
                {
                    RangeLimitLow = ColorRangeLimitLow,
                    RangeLimitHigh = ColorRangeLimitHigh
                });
            }
        }

        #endregion

        #region Mouse interaction

        private void drawingCanvasObjects_LeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the press from bubbling. Only the pin under the
            // cursor becomes the drag target.
            e.Handled = true;
            Point point = e.GetPosition(drawingCanvasObjects);

            this.mDragPin = FindColorPin(point);
            UpdateTooltip();
        }

        private void drawingCanvasObjects_LeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            this.mDragPin = null;
            IsChangingColoring = false;
            UpdateTooltip();
        }

        /// <summary>
        /// Records the click point for Add and the pin for Change or Delete. The context menu's
        /// IsVisibleChanged handler then reads mEditPin to choose which entries to show.
        /// </summary>
        private void drawingCanvasObjects_RightMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            this.mAddPoint = e.GetPosition(drawingCanvasObjects);

            this.mEditPin = FindColorPin(mAddPoint);
            this.mDragPin = null;
            IsChangingColoring = false;
            UpdateTooltip();
        }

        private void drawingCanvasObjects_MouseMove(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            Point point = e.GetPosition(drawingCanvasObjects);
            bool doDraw = false;

            // A move without the left button ends any drag. A move with the button held but no pin
            // yet picks the pin under the cursor, so a drag can start by sliding onto a pin.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                mDragPin = null;
                IsChangingColoring = false;
            }
            else if (mDragPin == null)
            {
                mDragPin = FindColorPin(point);
            }

            if (mDragPin != null)
            {
                IsChangingColoring = true;
                // MoveTo changes only the pin's value. UpdateFromColorPins then recomputes the
                // range and rewrites every item's byte position.
                mDragPin.MoveTo(point, mSliderRect);
                UpdateFromColorPins();

                // If the moved pin crossed a neighbor, the list is re-sorted and indices
                // reassigned. Example: pins at 0, 0.5 and 1 with the middle one dragged to 1.25
                // make the range 0..1.25. The old top pin drops to 204 while the moved one is 255,
                // so the next item is lower and SortPalette runs.
                if (mDragPin.Index > 0
                    && mPaletteItemList[mDragPin.Index - 1].Position > mPaletteItemList[mDragPin.Index].Position)
                {
                    SortPalette();
                }
                if (mDragPin.Index < mPaletteItemList.Count - 1
                    && mPaletteItemList[mDragPin.Index + 1].Position < mPaletteItemList[mDragPin.Index].Position)
                {
                    SortPalette();
                }

                // If the palette reports this change back, HandlePalettePropertyChanged compares
                // it with the working copy and rebuilds pins only when they differ.
                SetColoringToVMPalette();
                doDraw = true;
            }

            //// Find pin to highlight:
            var highlightPin = FindColorPin(point);

            foreach (VMColorPin pin in mColorPins)
            {
                if (pin.Highlighted && pin != highlightPin)
                {
                    pin.Highlighted = false;
                    doDraw = true;
                }
                else if (!pin.Highlighted && pin == highlightPin)
                {
                    pin.Highlighted = true;
                    doDraw = true;
                }
            }

            UpdateTooltip();
            if (doDraw)
            {
                Redraw();
            }
        }

        private void drawingCanvasObjects_MouseLeave(object sender, MouseEventArgs e)
        {
            this.mDragPin = null;
            IsChangingColoring = false;
            UpdateTooltip();
        }

        #endregion

        #region ContextMenu

        private void HandleContextMenuIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // With no pin under the right-click, only Add is shown. On a pin, Change is shown, and
            // Delete only above mMinColors items. With a minimum of 2, a three-color palette can
            // drop to two. Hiding the menu clears mEditPin.
            this.mMenuOpen = (bool)e.NewValue;
            if (this.mMenuOpen)
            {
                if (mEditPin == null)
                {
                    menuAddColor.Visibility = Visibility.Visible;
                    menuDeleteColor.Visibility = Visibility.Collapsed;
                    menuChangeColor.Visibility = Visibility.Collapsed;
                }
                else
                {
                    menuAddColor.Visibility = Visibility.Collapsed;
                    menuChangeColor.Visibility = Visibility.Visible;
                    if (mPaletteItemList.Count > mMinColors)
                    {
                        menuDeleteColor.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        menuDeleteColor.Visibility = Visibility.Collapsed;
                    }
                }
            }
            else
            {
                mEditPin = null;
            }
        }

        private void menuAddColor_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            // Any open picker is closed first. The new picker is modeless, starts with no preset
            // color, and applies its result when it closes.
            KillColorPickerWindow();
            mColorPickerWindow = new ColorPicker(null);
            mColorPickerWindow.Closed += (object s, EventArgs ee) =>
            {
                // A null field means KillColorPickerWindow closed this picker, so its color is
                // dropped.
                if (mColorPickerWindow == null)
                {
                    return;
                }
                if (mColorPickerWindow.Color != null)
                {
                    AddNewPaletteItem(mAddPoint, mColorPickerWindow.Color.Value);
                }
            };
            mColorPickerWindow.Show();
        }

        private void menuChangeColor_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            // The Closed callback runs after the menu has hidden and cleared mEditPin, so the pin
            // is captured here first.
            var tmpPin = mEditPin;
            if (mEditPin == null)
            {
                return;
            }

            KillColorPickerWindow();
            mColorPickerWindow = new ColorPicker(tmpPin.PaletteColor);
            mColorPickerWindow.Closed += (object s, EventArgs ee) =>
            {
                if (mColorPickerWindow == null)
                {
                    return;
                }
                if (mColorPickerWindow.Color != null)
                {
                    ChangePaletteItem(mColorPickerWindow.Color.Value, tmpPin);
                }
            };
            mColorPickerWindow.Show();
        }

        private void menuDeleteColor_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (mEditPin == null)
            {
                return;
            }

            // Deletion happens at once without a picker, but any open picker is still closed so it
            // cannot apply a color to the deleted pin.
            KillColorPickerWindow();
            DeletePaletteItem(mEditPin);
        }

        #endregion

        private void gridMain_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            e.Handled = true;
            Redraw();
        }

        /// <summary>
        /// Clearing the field before Close makes the Closed handlers see null and skip applying a
        /// color.
        /// </summary>
        private void KillColorPickerWindow()
        {
            if (mColorPickerWindow != null)
            {
                ColorPicker w = mColorPickerWindow;
                mColorPickerWindow = null;
                w.Close();
            }
        }

        /// <summary>
        /// Drawing order matters: DrawColorSlider refreshes mSliderRect, which DrawAllColorPins
        /// then uses. Nothing is drawn while Palette is null.
        /// </summary>
        private void Redraw()
        {
            if (Palette != null)
            {
                DrawBackground();
                DrawColorSlider();
                DrawImageRange();
                DrawAllColorPins();
            }
        }

        /// <summary>
        /// Asks the canvas which visual is under the point and maps it back to a pin. It returns
        /// null for the background, the slider or the bar.
        /// </summary>
        private VMColorPin FindColorPin(Point point)
        {
            Visual visual = drawingCanvasObjects.GetVisual(point);
            return this.mColorPins.FirstOrDefault((VMColorPin p) => p.Visual == visual);
        }

        /// <summary>
        /// The new item starts at position 0 with a provisional pin, and MoveTo sets the real
        /// value. UpdateFromColorPins may then widen the range and rescale all items. Example: pins
        /// at 0 and 1 with a click at 1.1 move the old top pin to 255·1/1.1 = 231. SortPalette puts
        /// the new item in order.
        /// </summary>
        private void AddNewPaletteItem(Point point, Color color)
        {
            this.mPaletteItemList.Add(new PaletteItem(color, 0));

            VMColorPin newPin = new VMColorPin(drawingCanvasObjects, mPaletteItemList, mPaletteItemList.Count - 1, 0)
            {
                RangeLimitLow = ColorRangeLimitLow,
                RangeLimitHigh = ColorRangeLimitHigh
            };
            this.mColorPins.Add(newPin);
            newPin.MoveTo(point, mSliderRect);

            UpdateFromColorPins();
            SortPalette();
            SetColoringToVMPalette();
            Redraw();
        }

        private void DeletePaletteItem(VMColorPin pin)
        {
            // The item is removed at the pin's old index. SortPalette runs before
            // UpdateFromColorPins because the stored positions still match the old range, so pins
            // can find their items again. After that the range is recomputed from the remaining
            // pins.
            pin.RemoveVisual();
            this.mPaletteItemList.RemoveAt(pin.Index);
            this.mColorPins.Remove(pin);

            SortPalette();
            UpdateFromColorPins();
            SetColoringToVMPalette();
            Redraw();
        }

        /// <summary>
        /// Only the color changes and the pin keeps its value, so the range and order stay the same
        /// and no sort is needed.
        /// </summary>
        private void ChangePaletteItem(Color color, VMColorPin pin)
        {
            pin.PaletteColor = color;
            this.mPaletteItemList[pin.Index] = new PaletteItem(color, RangePosToPalettePos(pin.RangePos));

            SetColoringToVMPalette();
            Redraw();
        }

        /// <summary>
        /// After sorting, each pin finds its item by RGB and by its value converted to a byte with
        /// the current range, then takes that item's new index. This needs the stored positions to
        /// match the current range.
        /// </summary>
        private void SortPalette()
        {
            mPaletteItemList.Sort(new PaletteItemPositionComparer());

            foreach (VMColorPin pin in this.mColorPins)
            {
                foreach (PaletteItem pi in mPaletteItemList)
                {
                    if (pin.PaletteColor.R == pi.R && pin.PaletteColor.G == pi.G && pin.PaletteColor.B == pi.B
                        && RangePosToPalettePos(pin.RangePos) == pi.Position)
                    {
                        pin.Index = mPaletteItemList.IndexOf(pi);
                    }
                }
            }
        }

        private void SetColoringToVMPalette()
        {
            Palette?.SetColoring(mColorRangeMin, mColorRangeMax, mPaletteItemList);
        }

        /// <summary>
        /// Enumerable.Min and Max throw on an empty sequence. The menu keeps at least mMinColors
        /// pins, so the list is not empty here.
        /// </summary>
        private void UpdateFromColorPins()
        {
            mColorRangeMin = mColorPins.Min(p => p.RangePos);
            mColorRangeMax = mColorPins.Max(p => p.RangePos);

            foreach (VMColorPin pin in this.mColorPins)
            {
                mPaletteItemList[pin.Index] = new PaletteItem(pin.PaletteColor, RangePosToPalettePos(pin.RangePos));
            }
        }

        /// <summary>
        /// Linear map with the range minimum at 0 and the maximum at 255, truncated by the cast.
        /// Example: range 0..1.25 and value 1 give 255·0.8 = 204.
        /// </summary>
        private byte RangePosToPalettePos(double rangePos)
        {
            return (byte)(255.0 * ((rangePos - mColorRangeMin) / (mColorRangeMax - mColorRangeMin)));
        }

        /// <summary>
        /// Inverse of RangePosToPalettePos. Example: 204 with range 0..1.25 gives 1.0.
        /// </summary>
        private double PalettePosToRangePos(byte palettePos)
        {
            return palettePos / 255.0 * (mColorRangeMax - mColorRangeMin) + mColorRangeMin;
        }

        private void HandlePalettePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reloads only when a reported property differs from the working copy. An echo of this
            // control's own SetColoring call therefore does not rebuild the pins.
            if ((e.PropertyName == nameof(Palette.RangeMin) && mColorRangeMin != Palette.RangeMin) ||
                (e.PropertyName == nameof(Palette.RangeMax) && mColorRangeMax != Palette.RangeMax) ||
                (e.PropertyName == nameof(Palette.PaletteItems) && !PaletteItemList.Identical(mPaletteItemList, Palette.PaletteItems)))
            {
                this.mColorRangeMin = Palette.RangeMin;
                this.mColorRangeMax = Palette.RangeMax;
                this.mPaletteItemList = new List<PaletteItem>(Palette.PaletteItems);

                RecreateColorPins();
                Redraw();
            }
        }

        private void UpdateTooltip()
        {
            // Weighted brightness of the color. Pure yellow gives 255·√0.932 ≈ 246, above 175, so
            // the text is black. Pure blue gives 255·√0.068 ≈ 66, so the text is white.
            int ColorBrightness(Color d)
            {
                return (int)Math.Sqrt(d.R * d.R * 0.241 + d.G * d.G * 0.691 + d.B * d.B * 0.068);
            };

            if (mDragPin != null)
            {
                if (ImageUmPerValueScale != 0)
                {
                    mToolTipText.Text = (mDragPin.RangePos * ImageUmPerValueScale).ToString("0.0") + @" μm";
                }
                else
                {
                    mToolTipText.Text = mDragPin.RangePos.ToString("0.00");
                }
                

                mToolTipText.Foreground = ColorBrightness(mDragPin.PaletteColor) > 175
                    ? Brushes.Black
                    : Brushes.White;

                Rect r = GetSliderRect();
                double mPixelsPerValue = r.Height / (ColorRangeLimitHigh - ColorRangeLimitLow);

                mToolTip.Background = new SolidColorBrush(mDragPin.PaletteColor);
                // Anchors the tooltip at the slider's left edge, at the pin's height, using the
                // same value-to-pixel mapping as DrawImageRange.
                mToolTip.PointLocation = new Point(r.Left, r.Top + (ColorRangeLimitHigh - mDragPin.RangePos) * mPixelsPerValue);
                mToolTip.Visibility = Visibility.Visible;
                return;
            }
            mToolTip.Visibility = Visibility.Collapsed;
            return;
        }

        #region Internal class VMColorPin

        /// <summary>
        /// A pin keeps its value in value units and an Index into the shared item list. Draw turns
        /// the value into a y offset on the canvas, and MoveTo turns a y back into a clamped value.
        /// </summary>
        private class VMColorPin : VMBase
        {
            private const double StandardLineThickness = 0.7;
            private const double SelectedExtraThickness = 1.3;
            private const double HoverExtraThickness = 0.8;

            private List<PaletteItem> mPaletteList;

            private StreamGeometry mPinGeometry;
            private SolidColorBrush mColorBrush;
            /// <summary>
            /// The thin pen is the normal outline and the bold pen is used while the pin is
            /// highlighted.
            /// </summary>
            private Pen mThinPen = new Pen(Brushes.Black, HoverExtraThickness);
            private Pen mBoldPen = new Pen(Brushes.Black, 1.2);

            private VisualsPanel mDrawingCanvas;
            private DrawingVisual mVisual;
            private Color mPaletteColor;
            private double mRangePos;
            private int mIndex;
            private bool mHighlighted;

            internal Visual Visual => mVisual;

            internal Color PaletteColor
            {
                get => mPaletteColor;
                // The brush is rebuilt so the next Draw fills the dot with the new color.
                set
                {
                    SetProperty(ref mPaletteColor, value);
                    mColorBrush = new SolidColorBrush(mPaletteColor);
                }
            }

            internal double RangePos
            {
                get => mRangePos;
                set => SetProperty(ref mRangePos, value);
            }

            internal int Index
            {
                get => mIndex;
                set => SetProperty(ref mIndex, value);
            }

            /// <summary>
            /// Skips SetProperty, so a change raises no notification. The caller must redraw for it
            /// to show.
            /// </summary>
            internal bool Highlighted
            {
                get => mHighlighted;
                set => mHighlighted = value;
            }

            internal double RangeLimitLow { get; set; }

            internal double RangeLimitHigh { get; set; }

            /// <summary>
            /// Takes the item's RGB at itemIndex and forces alpha to opaque. The visual is added to
            /// the canvas here, so a discarded pin must have RemoveVisual called.
            /// </summary>
            internal VMColorPin(VisualsPanel drawingCanvas, List<PaletteItem> paletteItemList,
                int itemIndex, double rangePos = 0.0)
            {
                mPaletteList = paletteItemList;

                mIndex = itemIndex;
                mRangePos = rangePos;
                mPaletteColor = new Color() { A = 0xff, R = mPaletteList[mIndex].R, G = mPaletteList[mIndex].G, B = mPaletteList[mIndex].B };
                mColorBrush = new SolidColorBrush(mPaletteColor);

                mVisual = new DrawingVisual();
                mHighlighted = false;

                mDrawingCanvas = drawingCanvas;
                mDrawingCanvas.AddVisual(mVisual);

                // A teardrop shape with its tip at the origin next to the slider, widening to
                // (10,±7.5). The arc's radius 10.6066 equals the distance from those points to
                // (17.5,0), the center of the color dot drawn in Draw. The geometry is frozen
                // because it never changes.
                mPinGeometry = new StreamGeometry();
                using (StreamGeometryContext sgc = mPinGeometry.Open())
                {
                    sgc.BeginFigure(new Point(0, 0), true, true);
                    sgc.LineTo(new Point(10, 7.5), true, true);
                    sgc.ArcTo(new Point(10, -7.5), new Size(10.6066, 10.6066), 0, true, SweepDirection.Counterclockwise, true, false);
                    sgc.LineTo(new Point(0, 0), true, false);
                }
                mPinGeometry.Freeze();
            }

            public void RemoveVisual()
            {
                mDrawingCanvas.DeleteVisual(mVisual);
            }

            public void Draw(Rect sliderRect)
            {
                double mXOffset = sliderRect.Right + 1;
                // The pin's y offset in canvas units for its value within the limits. Example:
                // slider bottom 288, height 276, limits -0.25..1.25 and value 0.5 give 288 −
                // 276·0.5 = 150.
                double mYOffset = sliderRect.Bottom - sliderRect.Height * ((mRangePos - RangeLimitLow) / (RangeLimitHigh - RangeLimitLow));

                Pen p = Highlighted ? mBoldPen : mThinPen;
                using (DrawingContext dc = mVisual.RenderOpen())
                {
                    dc.DrawGeometry(Brushes.White, p, mPinGeometry);
                    dc.DrawEllipse(mColorBrush, p, new Point(17.5, 0), 7.5, 7.5);
                }
                mVisual.Offset = new Vector(mXOffset, mYOffset);
            }

            /// <summary>
            /// Inverse of Draw's mapping, so y 150 in that example gives 0.5. The result is clamped
            /// to the limits and written to the field directly, with no notification and no redraw.
            /// The visual is brought to the front so the dragged pin stays on top.
            /// </summary>
            public void MoveTo(Point point, Rect sliderRect)
            {
                double newRangePos = (RangeLimitHigh - RangeLimitLow) * (1 - (point.Y - sliderRect.Top) / sliderRect.Height) + RangeLimitLow;
                mRangePos = Math.Max(Math.Min(newRangePos, RangeLimitHigh), RangeLimitLow);
                mDrawingCanvas.MoveVisualToFront(mVisual);
            }
        }

        #endregion
    }
}
