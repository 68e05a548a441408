/*
 * Shows a window of color swatches near the mouse pointer and closes as soon as one is clicked,
 * leaving the choice in Color for the caller to read after the window closes. The constructor
 * builds two fixed palettes, a compact one drawn from the full one, adds the initial color to both
 * when it is missing, and fills gridColors with compact swatches through AddColor. The moreColors
 * and lessColors handlers clear the grid, switch WindowWidth, WindowHeight, GridColumns and
 * IsExpanded, and refill it; those setters raise PropertyChanged for bindings against this
 * instance as DataContext. On Loaded the window is sized from those properties and placed at the
 * pointer, kept 10 units inside the working area. The mouse down, move, up and leave handlers
 * share mDragMoving and mWindowDragOffset to drag the window.
 */
using MahApps.Metro.Controls;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RENRIVAN.HstudioNG.UI.Framework {
    /// <summary>
    /// Interaction logic for ColorPicker.xaml
    /// </summary>
    public partial class ColorPicker : MetroWindow, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// Grid shapes for the two modes. The compact palette has 34 fixed entries for 7 × 5 = 35
        /// cells, and the full palette has 142 for 13 × 11 = 143 cells, so one cell is left for an
        /// initial color that is not already listed.
        /// </summary>
        private static int mLessColumns = 7, mLessRows = 5, mMoreColumns = 13, mMoreRows = 11;
        /// <summary>
        /// The declarator assigns only mUnselectedStrokeThickness, to 2.0; AddColor, MouseEnter and
        /// MouseLeave choose between the two values per swatch.
        /// </summary>
        private double mSelectedStrokeThickness, mUnselectedStrokeThickness = 2.0;
        /// <summary>
        /// Each swatch is a 16 × 16 box. AddColor gives it a margin of half of mColorBoxMargin on
        /// every side, so a grid cell takes 16 + 0.5 + 0.5 = 17 units.
        /// </summary>
        private static double mColorBoxSideLength = 16.0, mColorBoxMargin = 1.0;
        /// <summary>
        /// Window sizes are 17 units per cell plus fixed chrome of 8 across and 34 down. Compact: 7
        /// × 17 + 8 = 127 by 5 × 17 + 34 = 119. Full: 13 × 17 + 8 = 229 by 11 × 17 + 34 = 221.
        /// Static initializers run in textual order, so these must stay below the fields they read,
        /// or they would see zeros.
        /// </summary>
        private static double mLessWidth = mLessColumns * (mColorBoxSideLength + mColorBoxMargin) + 8,
                           mLessHeight = mLessRows * (mColorBoxSideLength + mColorBoxMargin) + 34,
                           mMoreWidth = mMoreColumns * (mColorBoxSideLength + mColorBoxMargin) + 8,
                           mMoreHeight = mMoreRows * (mColorBoxSideLength + mColorBoxMargin) + 34;
        /// <summary>
        /// closed is set by every path that calls Close and guards the Escape handler. mDragMoving
        /// is true only between a window mouse-down and the next mouse-up or mouse-leave.
        /// </summary>
        private bool closed, mDragMoving;
        /// <summary>
        /// Pointer position minus the window's top-left corner at drag start, both in DPI-scaled
        /// units. It keeps the grab point under the pointer while moving.
        /// </summary>
        private Vector mWindowDragOffset;
        /// <summary>
        /// Selected color, or null when there is none. The constructor and the Color setter write
        /// the field directly.
        /// </summary>
        private Color? mColor;
        /// <summary>
        /// The compact palette is filled only by copying entries just added to mMoreColors, plus
        /// the optional initial color.
        /// </summary>
        private List<Color> mLessColors = new List<Color>();
        private List<Color> mMoreColors = new List<Color>();

        /// <summary>
        /// Bound state starts in compact mode, matching the compact swatches the constructor adds.
        /// </summary>
        private double mWindowHeight = mLessHeight;
        private double mWindowWidth = mLessWidth;
        private int mGridColumns = mLessColumns;
        private bool mIsExpanded;

        /// <summary>
        /// Height of the window, read in Loaded and switched between mLessHeight and mMoreHeight by
        /// the expand and collapse handlers. Every set raises PropertyChanged, even when the value
        /// is unchanged.
        /// </summary>
        public double WindowHeight {
            get => mWindowHeight;
            set {
                mWindowHeight = value;
                NotifyPropertyChanged("WindowHeight");
            }
        }

        /// <summary>
        /// Width counterpart of WindowHeight, switched between 127 and 229.
        /// </summary>
        public double WindowWidth {
            get => mWindowWidth;
            set {
                mWindowWidth = value;
                NotifyPropertyChanged("WindowWidth");
            }
        }

        /// <summary>
        /// Column count for the swatch grid, 7 or 13, raised through PropertyChanged so a binding
        /// can relayout gridColors.
        /// </summary>
        public int GridColumns {
            get => mGridColumns;
            set {
                mGridColumns = value;
                NotifyPropertyChanged("GridColumns");
            }
        }

        /// <summary>
        /// True after moreColors_Click and false after lessColors_Click. It is only stored and
        /// announced here.
        /// </summary>
        public bool IsExpanded {
            get => mIsExpanded;
            set {
                mIsExpanded = value;
                NotifyPropertyChanged("IsExpanded");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ColorPicker"/> class.
        /// </summary>
        /// <param name="color">The initially selected color.</param>
        public ColorPicker(Color? color = null) {
            mColor = color;
            // InitializeComponent creates gridColors, which AddColor fills below.
            InitializeComponent();
            // Runs once layout has loaded, when ActualWidth, ActualHeight and the window's DPI can
            // be read.
            Loaded += (s, e) => {
                Width = WindowWidth;
                Height = WindowHeight;
                // The raw pointer position is divided by this window's DPI scale to get WPF units.
                // For example, with pointer (960, 540) at scale 1.25, scaledMousePos is (768,
                // 432).
                var mousePos = MouseUtils.GetMousePosition();
                var dpiAtMouse = MouseUtils.GetDpiAtMouse();
                var mouseDpiScaleX = dpiAtMouse.X / 96.0;
                var mouseDpiScaleY = dpiAtMouse.Y / 96.0;
                var dpiScaleX = VisualTreeHelper.GetDpi(this).DpiScaleX;
                var dpiScaleY = VisualTreeHelper.GetDpi(this).DpiScaleY;
                var scaledMousePos = new Point(mousePos.X / dpiScaleX, mousePos.Y / dpiScaleY);
                // The monitor under the pointer supplies the working area, which is scaled the
                // same way so the clamping below compares like units.
                var mouse = WpfScreen.GetScreenFrom(mousePos);
                var workArea = new Rect(mouse.WorkingArea.X / dpiScaleX, mouse.WorkingArea.Y / dpiScaleY, mouse.WorkingArea.Width / dpiScaleX, mouse.WorkingArea.Height / dpiScaleY);
                // Both offset components are divided by the X scale. In the example with compact
                // width 127, the offset is (63.5, 10) / 1.25 = (50.8, 8), so the requested corner
                // is (717.2, 424): centred across the pointer and slightly above it. Left and Top
                // are read back afterwards for clamping.
                WindowUtils.PositionWindow(this, scaledMousePos - new Vector(WindowWidth / 2, 10) / dpiScaleX);
                var windowLeft = Left;
                var windowTop = Top;
                // Ratio of this window's scale to the pointer monitor's scale. It is 1 when both
                // match, and it rescales the clamped position when the pointer is on a monitor
                // with a different DPI.
                var dpiRatioX = dpiScaleX / mouseDpiScaleX;
                var dpiRatioY = dpiScaleY / mouseDpiScaleY;
                // Keeps a 10-unit gap from each edge of the working area. For example, if
                // windowLeft is 3 and the area starts at 0, it becomes 10. With else-if, a window
                // wider than the area is only held at the left edge.
                if (windowLeft < workArea.Left + 10) {
                    windowLeft = workArea.Left + 10;
                } else if (windowLeft + ActualWidth > workArea.Right - 10) {
                    windowLeft = workArea.Right - ActualWidth - 10;
                }
                // The same clamp vertically, with the top edge taking priority over the bottom.
                if (windowTop < workArea.Top + 10) {
                    windowTop = workArea.Top + 10;
                } else if (windowTop + ActualHeight > workArea.Bottom - 10) {
                    windowTop = workArea.Bottom - ActualHeight - 10;
                }
                Left = windowLeft * dpiRatioX;
                Top = windowTop * dpiRatioY;
            };
            // Bindings in the markup resolve against this instance's properties, which is why the
            // four properties raise PropertyChanged.
            DataContext = this;
            // Each mLessColors.Add(mMoreColors.Last()) copies the entry just appended to the full
            // list. The compact palette is therefore a subset of the full one, in the same
            // relative order, with 34 entries against 142.
            mMoreColors.Add(new Color { A = 0xFF, R = 0x49, G = 0x08, B = 0x2B });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x51, G = 0x23, B = 0x34 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x47, G = 0x0F, B = 0x09 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x38, G = 0x15, B = 0x0B });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x4C, G = 0x29, B = 0x16 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x3F, G = 0x3C, B = 0x03 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x63, G = 0x44, B = 0x13 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x33, G = 0x25, B = 0x04 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x56, G = 0x4E, B = 0x26 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x3D, G = 0x35, B = 0x0B });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x44, G = 0x40, B = 0x16 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x4E, G = 0x54, B = 0x00 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x41, G = 0x5B, B = 0x00 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x88, G = 0x0E, B = 0x4F });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x63, G = 0x1C, B = 0x36 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xA5, G = 0x27, B = 0x14 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x6B, G = 0x2A, B = 0x15 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xE6, G = 0x51, B = 0x00 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xA5, G = 0x51, B = 0x08 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xF9, G = 0xA8, B = 0x25 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xAD, G = 0x80, B = 0x0D });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0xD6, B = 0x00 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x91, G = 0x7D, B = 0x0B });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x81, G = 0x77, B = 0x17 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x8E, G = 0x99, B = 0x00 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x8A, G = 0xC1, B = 0x00 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xC2, G = 0x18, B = 0x5B });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xA2, G = 0x30, B = 0x5B });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0x52, B = 0x52 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x96, G = 0x48, B = 0x2E });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xF5, G = 0x7C, B = 0x00 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x91, G = 0x62, B = 0x35 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFB, G = 0xC0, B = 0x2D });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFC, G = 0xBE, B = 0x14 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0xEA, B = 0x00 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xC4, G = 0xAC, B = 0x13 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xAF, G = 0xB4, B = 0x2B });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xB7, G = 0xC4, B = 0x00 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xA4, G = 0xE5, B = 0x00 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0x00, B = 0x66 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0x51, B = 0x94 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0x00, B = 0x00 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xDB, G = 0x4A, B = 0x1A });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0x95, B = 0x2B });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xE5, G = 0x74, B = 0x0B });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xE0, G = 0xAF, B = 0x3E });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xEA, G = 0xB7, B = 0x2C });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xE2, G = 0xD1, B = 0x12 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x9E, G = 0x93, B = 0x52 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xCA, G = 0xCE, B = 0x48 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xE0, G = 0xEA, B = 0x56 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xC3, G = 0xEA, B = 0x60 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0x87, B = 0xB7 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xD3, G = 0x81, B = 0x9F });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xEF, G = 0x7F, B = 0x7F });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0x86, B = 0x5E });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0xB6, B = 0x6D });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xC4, G = 0x94, B = 0x68 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xF7, G = 0xCF, B = 0x71 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xE2, G = 0xC9, B = 0x83 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0xF3, B = 0x75 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xD8, G = 0xCE, B = 0x8F });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xDD, G = 0xE0, B = 0x7D });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xCC, G = 0xD3, B = 0x67 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x99, G = 0xB5, B = 0x53 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x12, G = 0x21, B = 0x07 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x12, G = 0x3F, B = 0x08 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x06, G = 0x4C, B = 0x25 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x05, G = 0x44, B = 0x31 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x00, G = 0x42, B = 0x44 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x13, G = 0x34, B = 0x38 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x00, G = 0x2E, B = 0x51 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x00, G = 0x16, B = 0x38 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x1A, G = 0x1F, B = 0x54 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x03, G = 0x00, B = 0x38 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x27, G = 0x16, B = 0x47 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x56, G = 0x00, B = 0x42 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x35, G = 0x23, B = 0x1F });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x55, G = 0x8B, B = 0x2F });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x1F, G = 0x6B, B = 0x0E });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x09, G = 0x71, B = 0x38 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x0C, G = 0xA0, B = 0x74 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x00, G = 0x60, B = 0x64 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x1E, G = 0x50, B = 0x56 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x01, G = 0x57, B = 0x9B });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x01, G = 0x2E, B = 0x72 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x1A, G = 0x23, B = 0x7E });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x36, G = 0x29, B = 0xC6 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x67, G = 0x3A, B = 0xB7 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x99, G = 0x00, B = 0x75 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x4E, G = 0x34, B = 0x2E });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x7C, G = 0xB3, B = 0x42 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x22, G = 0xAF, B = 0x18 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x0F, G = 0x9D, B = 0x58 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x77, G = 0xAF, B = 0x93 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x00, G = 0x97, B = 0xA7 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x46, G = 0x8D, B = 0x96 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x02, G = 0x88, B = 0xD1 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x00, G = 0x65, B = 0xFF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x39, G = 0x49, B = 0xAB });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x15, G = 0x00, B = 0xFF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x9C, G = 0x27, B = 0xB0 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0x00, B = 0xA5 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x79, G = 0x55, B = 0x48 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x5D, G = 0xD8, B = 0x00 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x30, G = 0xFF, B = 0x56 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x73, G = 0xCE, B = 0xA1 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x63, G = 0xD8, B = 0x9E });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x16, G = 0xD4, B = 0xE5 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x14, G = 0xE3, B = 0xFF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x19, G = 0xAE, B = 0xFF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x60, G = 0xA0, B = 0xFF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x4F, G = 0x69, B = 0xFF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x6C, G = 0x63, B = 0xCC });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x9B, G = 0x5D, B = 0xAF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xE0, G = 0x4C, B = 0xB1 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xAF, G = 0x7B, B = 0x69 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xAE, G = 0xE5, B = 0x72 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xB0, G = 0xFF, B = 0xAA });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x2B, G = 0xFF, B = 0x95 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x30, G = 0xFF, B = 0xC1 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x77, G = 0xF3, B = 0xFF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xB3, G = 0xDD, B = 0xE2 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x60, G = 0xC7, B = 0xFF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xA0, G = 0xC0, B = 0xEF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x6D, G = 0x7A, B = 0xC6 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x95, G = 0x90, B = 0xCE });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xC7, G = 0x68, B = 0xFF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xA8, G = 0x39, B = 0x74 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xE5, G = 0xA0, B = 0x89 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xFF, G = 0xFF, B = 0xFF });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xDF, G = 0xDF, B = 0xDF });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xCD, G = 0xCD, B = 0xCD });
            mMoreColors.Add(new Color { A = 0xFF, R = 0xBD, G = 0xBD, B = 0xBD });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0xA7, G = 0xA7, B = 0xA7 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x92, G = 0x92, B = 0x92 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x83, G = 0x83, B = 0x83 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x75, G = 0x75, B = 0x75 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x63, G = 0x63, B = 0x63 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x42, G = 0x42, B = 0x42 });
            mLessColors.Add(mMoreColors.Last());
            mMoreColors.Add(new Color { A = 0xFF, R = 0x25, G = 0x25, B = 0x25 });
            mMoreColors.Add(new Color { A = 0xFF, R = 0x00, G = 0x00, B = 0x00 });
            mLessColors.Add(mMoreColors.Last());
            // An initial color outside the palettes is appended to each list, so it always shows
            // and can get the selected thickness. Contains uses Color equality, so a color already
            // listed is not duplicated and the lists keep 34 and 142 entries.
            if (color != null) {
                if (!mLessColors.Contains(color.Value)) {
                    mLessColors.Add(color.Value);
                }
                if (!mMoreColors.Contains(color.Value)) {
                    mMoreColors.Add(color.Value);
                }
            }
            // Only the compact palette is shown at first, matching the initial IsExpanded,
            // GridColumns and window size.
            foreach (var col in mLessColors) {
                AddColor(col);
            }
            // Escape closes the window without changing Color, so the caller sees the initial
            // value, or null if none was given. The closed flag lets only the first close request
            // through.
            KeyDown += (s, e) => {
                if (e.Key == System.Windows.Input.Key.Escape) {
                    if (!closed) {
                        closed = true;
                        Close();
                    }
                }
            };
        }

        /// <summary>
        /// Gets or sets the color.
        /// </summary>
        /// <value>The color.</value>
        public Color? Color {
            // Holds the clicked color once the window has closed, or the constructor's value if
            // the window was dismissed.
            get {
                return mColor;
            }
            // Any set closes the window, including null. A swatch click sets it and so ends the
            // dialog in one step.
            set {
                mColor = value;
                closed = true;
                Close();
            }
        }

        /// <summary>
        /// Closes without changing the selection, like Escape.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e) {
            closed = true;
            Close();
        }

        /// <summary>
        /// The Click is marked handled so ancestors of the button do not also see this routed
        /// event. The grid is cleared before refilling, otherwise the 142 full swatches would be
        /// appended after the compact ones. The size properties then switch to 229 × 221 with 13
        /// columns.
        /// </summary>
        private void moreColors_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            IsExpanded = true;
            gridColors.Children.Clear();
            WindowHeight = mMoreHeight;
            WindowWidth = mMoreWidth;
            GridColumns = mMoreColumns;
            foreach (var col in mMoreColors) {
                AddColor(col);
            }
        }

        /// <summary>
        /// Mirrors moreColors_Click: it clears the grid, restores the 127 × 119 size and 7 columns,
        /// and refills it from the compact palette.
        /// </summary>
        private void lessColors_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            IsExpanded = false;
            gridColors.Children.Clear();
            WindowHeight = mLessHeight;
            WindowWidth = mLessWidth;
            GridColumns = mLessColumns;
            foreach (var col in mLessColors) {
                AddColor(col);
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When no handler is attached, PropertyChanged is null and nothing is raised.
        /// </summary>
        protected void NotifyPropertyChanged(string strPropertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(strPropertyName));
            }
        }

        /// <summary>
        /// Builds one swatch rectangle and appends it to gridColors, so call order sets grid order.
        /// The color is kept in Tag for the click handler.
        /// </summary>
        private void AddColor(Color col) {
            var rect = new Rectangle();
            var brush = new SolidColorBrush(col);
            rect.Tag = col;
            rect.Fill = brush;
            rect.SnapsToDevicePixels = true;
            rect.Height = mColorBoxSideLength;
            rect.Width = mColorBoxSideLength;
            // The stroke is transparent and draws no border, so its thickness only changes how far
            // the fill is inset within the 16-unit box.
            rect.Stroke = Brushes.Transparent;
            // A null selection marks every swatch unselected. Otherwise only a swatch equal to
            // Color gets mSelectedStrokeThickness.
            rect.StrokeThickness = (Color == null || col != Color) ? mUnselectedStrokeThickness : mSelectedStrokeThickness;
            rect.Margin = new Thickness(mColorBoxMargin / 2);
            // Clicking a swatch assigns Color, whose setter closes the window.
            rect.MouseDown += (s, e) => {
                Color = (Color)rect.Tag;
            };
            // Hovering gives the swatch the selected thickness, and leaving restores it unless it
            // is the current color. Color? equality is false for null, so without a selection it
            // reverts to unselected.
            rect.MouseEnter += (s, e) => {
                rect.StrokeThickness = mSelectedStrokeThickness;
            };
            rect.MouseLeave += (s, e) => {
                if (col == Color)
                    rect.StrokeThickness = mSelectedStrokeThickness;
                else
                    rect.StrokeThickness = mUnselectedStrokeThickness;
            };
            gridColors.Children.Add(rect);
        }

        /// <summary>
        /// Starts a drag from any mouse-down that reaches the window, recording the grab offset in
        /// DPI-scaled units.
        /// </summary>
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            mDragMoving = true;
            mWindowDragOffset = MouseUtils.GetMousePositionDPIScaled() - new Point(Left, Top);
        }

        /// <summary>
        /// Moves the window so the pointer keeps the same offset from its top-left corner. For
        /// example, an offset of (40, 12) with the pointer at (500, 300) requests (460, 288).
        /// </summary>
        private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if (mDragMoving) {
                var p = MouseUtils.GetMousePositionDPIScaled();
                WindowUtils.PositionWindow(this, p - mWindowDragOffset);
            }
        }

        /// <summary>
        /// Ends the drag. Mouse-leave also ends it, so a move that outruns the window stops the
        /// drag.
        /// </summary>
        private void Window_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            mDragMoving = false;
        }

        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
            mDragMoving = false;
        }
    }
}
