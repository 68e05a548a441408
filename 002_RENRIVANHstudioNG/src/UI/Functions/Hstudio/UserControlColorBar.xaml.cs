/*
 * Edits a 256-entry colour palette. A sorted list of colour stops at positions 0 to 255 is
 * linearly interpolated into a BitmapPalette, drawn as a strip of vertical lines, and each stop is
 * marked with a triangle that can be dragged along the strip. Initialize must run before
 * PaletteItems is assigned, because drawing uses the bar visual and the marker list that it
 * creates. When a drag changes a stop's Position, the PropertyChanged handler re-sorts the stops,
 * rebuilds the palette and redraws the bar. The shared scale field (pixels per palette entry) is
 * set while the bar is drawn and then used both to place the markers and to turn mouse X back into
 * a position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RENRIVAN.UIBase;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bitmap = System.Drawing.Bitmap;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for UserControlColorBar.xaml
    /// </summary>
    public partial class UserControlColorBar : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// A colour stop; its PropertyChanged event is what sends a drag through to a rebuilt
        /// palette.
        /// </summary>
        public class PaletteItem : INotifyPropertyChanged
        {
            private System.Windows.Media.Color color;
            private int position;
            public System.Windows.Media.Color Color { get { return color; } set { color = value; NotifyPropertyChanged("Color"); } }
            public int Position
            { get { return position; }
                set
                {
                    // Clamps the position to the palette's index range, for example -5 becomes 0
                    // and 300 becomes 255; only the setter clamps, the constructor stores its
                    // argument as given.
                    if (value < 0) value = 0;
                    else if (value > 255) value = 255;
                    position = value;
                    NotifyPropertyChanged("Position");
                }
            }

            public PaletteItem(System.Windows.Media.Color colorPar, int positionPar)
            {
                color = colorPar;
                position = positionPar;
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void NotifyPropertyChanged(string strPropertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
            }
        }

        /// <summary>
        /// Links a drawn marker back to its stop so that a drag can update the stop's Position.
        /// </summary>
        private class DrawingVisualPaletteItem : DrawingVisual
        {
            public PaletteItem paletteItem;
        }

        public class DrawingCanvasMouseInfo
        {
            /// <summary>
            /// Distance between the click X and the marker's offset, kept so the marker does not
            /// jump under the cursor while it is dragged.
            /// </summary>
            public double clickedVisualLeftButtonDownDeltaX = 0.0;
            public double clickedVisualLeftButtonDownDeltaY = 0.0;
            public DrawingVisual clickedVisual = null;
        }
        DrawingCanvasMouseInfo drawingCanvasItemsMouseInfo = new DrawingCanvasMouseInfo();

        System.Windows.Media.DrawingVisual colorBarVisual;
        List<DrawingVisualPaletteItem> paletteItemVisuals;
        double scale;
        System.Windows.Media.Imaging.BitmapPalette palette;
        List<PaletteItem> paletteItems = null;
        public BitmapPalette Palette { get { return palette; } }
        
        public List<PaletteItem> PaletteItems
        {
            set
            {
                paletteItems = value;
                // Stores a sorted copy, so CreatePalette always interpolates between neighbouring
                // stops in ascending order; the caller's list itself is not reordered.
                paletteItems = paletteItems.OrderBy(c => c.Position).ToList();
                // update property changed
                foreach (var item in paletteItems)
                {
                    // Removing the handler before adding it prevents a stop that is assigned again
                    // from raising the handler twice.
                    item.PropertyChanged -= _PaletteItem_PropertyChanged;
                    item.PropertyChanged += _PaletteItem_PropertyChanged;
                }
                palette = CreatePalette(paletteItems);
                Draw();
            }
            get { return paletteItems; }
        }

        private void _PaletteItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A dragged stop can pass its neighbours, so the list is sorted again before the
            // palette is rebuilt; only the bar is redrawn, because the marker has already been
            // moved by MouseMove.
            paletteItems = PaletteItems.OrderBy(c => c.Position).ToList();
            palette = CreatePalette(paletteItems);
            DrawColorBar(colorBarVisual, palette);
        }

        public UserControlColorBar()
        {
            InitializeComponent();
        }

        public void Initialize()
        {
            colorBarVisual = new System.Windows.Media.DrawingVisual();
            drawingCanvasColors.AddVisual(colorBarVisual);
            paletteItemVisuals = new List<DrawingVisualPaletteItem>();
        }

        private void Draw()
        {
            DrawColorBar(colorBarVisual, palette);
            // Must come after DrawColorBar, which sets the scale used to place the markers.
            ShowPaletteItems();
        }

        private void ShowPaletteItems()
        {
            foreach (var pI in this.paletteItemVisuals)
            {
                // Removes the markers from the previous assignment before one marker per current
                // stop is created.
                drawingCanvasItems.DeleteVisual(pI);
            }
            this.paletteItemVisuals.Clear();
            foreach (var item in this.PaletteItems)
            {
                DrawingVisualPaletteItem visual = new DrawingVisualPaletteItem();
                // Places a marker at its position times the scale; with an ActualWidth of 512 the
                // scale is 2, so a position of 10 sits at x = 20.
                visual.Offset = new Vector(item.Position * scale, 0);
                DrawTriangle(visual, item.Color, true, false);
                visual.paletteItem = item;
                this.paletteItemVisuals.Add(visual);
                drawingCanvasItems.AddVisual(visual);
            }
        }

        private void DrawColorBar(DrawingVisual visual, BitmapPalette palette)
        {
            using (var dc = visual.RenderOpen())
            {
                // The scale is set before the null check, so the markers are still placed
                // correctly when there is no palette.
                this.scale = this.ActualWidth / 256.0;
                // A palette that CreatePalette could not build leaves the bar empty.
                if (palette == null)
                    return;
                double x = 0.0;
                foreach (var color in palette.Colors)
                {
                    Pen pen = new Pen(new System.Windows.Media.SolidColorBrush(color), 1);
                    // Each of the 256 entries becomes a one-pixel vertical line, stepped by the
                    // scale, running the full height of the control.
                    dc.DrawLine(pen, new System.Windows.Point(x, 0), new System.Windows.Point(x, this.Height));
                    x += this.scale;
                }
            }
        }

        /// <summary>
        /// Draws a 14-wide, 16-tall triangle with its apex at (0,0), so the visual's Offset marks
        /// the exact position on the bar.
        /// </summary>
        private void DrawTriangle(DrawingVisual visual, Color color, bool filled, bool lined)
        {
            using (var dc = visual.RenderOpen())
            {
                PathFigure figure = new PathFigure();
                figure.StartPoint = new Point(-7, 16);
                figure.Segments.Add(new LineSegment(new Point(0, 0), true));
                figure.Segments.Add(new LineSegment(new Point(7, 16), true));
                figure.Segments.Add(new LineSegment(new Point(-7, 16), true));
                Pen pen = new Pen(Brushes.Black, 1);
                PathGeometry geometry = new PathGeometry();
                geometry.Figures.Add(figure);
                if(lined)
                {
                    pen.DashStyle = DashStyles.Dot;
                    dc.DrawGeometry(Brushes.White, pen, geometry);
                    pen = new Pen(new System.Windows.Media.SolidColorBrush(color), 1);
                    dc.DrawLine(pen, new System.Windows.Point(0, 0), new System.Windows.Point(0, 20));
                }
                else
                {
                    pen = new Pen(Brushes.White, 1);
                    dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(color), pen, geometry);
                    pen = new Pen(Brushes.Black, 1);
                    pen.DashStyle = DashStyles.Dot;
                    dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(color), pen, geometry);
                }
            }
        }

        public System.Windows.Media.Imaging.BitmapPalette CreatePalette(List<PaletteItem> fixColors)
        {
            try
            {
                int fixColorsCount = fixColors.Count;
                System.Windows.Media.Color[] colors = new System.Windows.Media.Color[256];
                // for the fix colors store the Color input values
                int colorsCount = 0;
                // stores the pixel difference between two fix colors
                int deltaPixelAmplitude = 0;
                // stores the color difference between two fix colors
                float deltaRed = 0;
                float deltaGreen = 0;
                float deltaBlue = 0;
                // Each pair of neighbouring stops fills entries from the first stop's position up
                // to one before the next. For example, stops black at 0 and white at 255 give a
                // step of 1.0 per channel, so entry z is gray z for z from 0 to 254.
                for (int i = 0; i < fixColorsCount - 1; i++)
                {
                    // calculate the difference between the two fix color vectors
                    PaletteItem from = fixColors.ElementAt(i);
                    PaletteItem to = fixColors.ElementAt(i + 1);
                    deltaPixelAmplitude = to.Position - from.Position;
                    deltaRed = (float)(to.Color.R - from.Color.R) / deltaPixelAmplitude;
                    deltaGreen = (float)(to.Color.G - from.Color.G) / deltaPixelAmplitude;
                    deltaBlue = (float)(to.Color.B - from.Color.B) / deltaPixelAmplitude;
                    for (int z = 0; z < deltaPixelAmplitude; z++)
                    {
                        // create colors
                        byte r = (byte)(from.Color.R + deltaRed * z);
                        byte g = (byte)(from.Color.G + deltaGreen * z);
                        byte b = (byte)(from.Color.B + deltaBlue * z);
                        // Guards against writing past index 255; entries before the first stop
                        // stay at the default all-zero colour.
                        if (from.Position + z < 256)
                        {
                            colors[from.Position + z] = System.Windows.Media.Color.FromArgb(255, r, g, b);
                            colorsCount++;
                        }
                    }
                }
                // Entry 255 always takes the last stop's colour at full alpha. This fills the one
                // slot the loop leaves out in the 0-to-255 example. A null or empty list throws
                // here or earlier, and the catch turns that into a null palette.
                colors[colors.Length - 1].A = 255;
                colors[colors.Length - 1].R = fixColors.ElementAt(fixColors.Count - 1).Color.R;
                colors[colors.Length - 1].G = fixColors.ElementAt(fixColors.Count - 1).Color.G;
                colors[colors.Length - 1].B = fixColors.ElementAt(fixColors.Count - 1).Color.B;
                return new System.Windows.Media.Imaging.BitmapPalette(colors);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message, "\tCreatePalette");
                return null;
            }
        }

        private void borderBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void drawingCanvasItems_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point pt = e.GetPosition(drawingCanvasItems);
            DrawingVisual visual = drawingCanvasItems.GetVisual(pt);
            {
                if (e.LeftButton == MouseButtonState.Pressed && visual != null)
                {
                    // Only the X delta is recorded, because markers move only horizontally.
                    drawingCanvasItemsMouseInfo.clickedVisualLeftButtonDownDeltaX = pt.X - visual.Offset.X;
                    drawingCanvasItemsMouseInfo.clickedVisual = visual;
                    // Brings the grabbed marker to the front so it draws above its neighbours
                    // while dragged.
                    drawingCanvasItems.MoveVisualToFront(visual);
                }
            }
        }

        private void drawingCanvasItems_MouseMove(object sender, MouseEventArgs e)
        {
            Point pt = e.GetPosition(drawingCanvasItems);
            {
                if (drawingCanvasItemsMouseInfo.clickedVisual != null)
                {
                    (drawingCanvasItemsMouseInfo.clickedVisual as DrawingVisualPaletteItem).paletteItem.Position = (int)((pt.X - drawingCanvasItemsMouseInfo.clickedVisualLeftButtonDownDeltaX) / scale);
                    // The marker follows the unclamped pixel position, while the stop's Position
                    // is clamped to 0 to 255.
                    drawingCanvasItemsMouseInfo.clickedVisual.Offset = new Vector(pt.X - drawingCanvasItemsMouseInfo.clickedVisualLeftButtonDownDeltaX, 0);
                }
            }

        }

        private void drawingCanvasItems_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the button ends the drag, so later moves leave the stops unchanged.
            drawingCanvasItemsMouseInfo.clickedVisual = null;
            e.Handled = true;
        }

        private void buttonAddColorMode_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void buttonAddLineMode_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void buttonRemoveMode_Checked(object sender, RoutedEventArgs e)
        {
        }
    }
}
