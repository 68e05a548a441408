/*
 * Renders a heat chart into WPF drawing visuals, with each sample drawn as a short horizontal bar
 * placed by its x and y and colored by its value through a piecewise-linear palette. Callers set
 * the scale properties and the shared Samples list, call Initialize once to attach the visuals and
 * build the palette, then call Update whenever the data changes. Update rebuilds three visuals
 * from scratch: the grid with axis labels, the info panel with elapsed time, max and a color bar,
 * and the sample bars. Clear empties the sample list and restarts the elapsed-time clock, but
 * nothing is redrawn until the next Update.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Globalization;
using System.Windows;

namespace MireLin
{
    public partial class UserControlHeatChart
    {
        // -------------------------------------------------------------------
        public class Sample
        {
            /// <summary>
            /// Horizontal position in the same units as HorizontalOffset; Plot turns it into pixels
            /// by subtracting the offset and multiplying by 6 / HorizontalResolution.
            /// </summary>
            public float x;
            public float y;
            /// <summary>
            /// Main reading, drawn as a percentage of max; valueExt is scaled by maxExt instead and
            /// is drawn only when MaxEnable is set.
            /// </summary>
            public float value;
            public float valueExt;
            /// <summary>
            /// Invalid samples keep their palette color but get alpha 96 instead of 255; mark and
            /// markExt each add a white-purple-white tick over the lower or upper half of the bar.
            /// </summary>
            public bool valid;
            public bool mark;
            public bool markExt;

            public Sample()
            {
            }
        }

        // -------------------------------------------------------------------
        List<PaletteItem> PaletteItems = new List<PaletteItem>();

        /// <summary>
        /// Reset by Initialize and Clear; the info panel shows the seconds elapsed since this
        /// moment.
        /// </summary>
        DateTime startTime;
        DateTime endTime;

        float HorizontalLineY = 0.0f;

        Brush HorizontalLineBrush = Brushes.Red;

        string HorizontalLineDesc = "";

        DrawingVisual _VisualInfo = new DrawingVisual();
        DrawingVisual _VisualGrid = new DrawingVisual();
        DrawingVisual _VisualPlot = new DrawingVisual();

        /// <summary>
        /// Full-scale values for the color mapping, where a value equal to max reaches the top of
        /// the palette; min is read only to skip sample drawing when it equals max.
        /// </summary>
        float max = 60;
        float min = 0;
        float maxExt = 60;

        bool maxEnable = false;
        bool avgEnable = false;

        int scanCounter = 0;
        //Grid settings
        float horizontalIntervall = 10; // mm
        float horizontalOffset = 0; // mm
        /// <summary>
        /// This is the divisor of the horizontal pixel scale in Plot, so it must be set to a
        /// nonzero value before the first Update.
        /// </summary>
        float horizontalResolution = 0.0f;
        float verticalIntervall = 5; // mA/cm²
        float verticalOffset = 45; // mA/cm²
        /// <summary>
        /// Divides the 20-pixel bar height, so the default 0.5 gives 40 pixels per vertical unit.
        /// </summary>
        float verticalResolution = 0.5f;
        float verticalUnit = 0.05f; // mA/cm²/step

        public float Max
        {
            set
            {
                max = value;
            }
        }

        public float Min
        {
            set
            {
                min = value;
            }
        }
        public float MaxExt
        {
            set
            {
                maxExt = value;
            }
        }
        public bool MaxEnable
        {
            set
            {
                maxEnable = value;
            }
        }
        public bool AvgEnable
        {
            set
            {
                avgEnable = value;
            }
        }
        public int ScanCounter
        {
            get
            {
                return scanCounter;
            }
            set
            {
                scanCounter = value;
            }
        }

        List<Sample> samples = null;
        /// <summary>
        /// The setter keeps the caller's list by reference, so Clear empties that same list and
        /// items the caller adds later appear on the next Update.
        /// </summary>
        public List<Sample> Samples
        {
            get
            {
                return samples;
            }
            set
            {
                samples = value;
            }
        }

        public string Legend1 = "";
        public bool SDEnable1 = false;

        public float HorizontalIntervall
        {
            get
            {
                return horizontalIntervall;
            }
            set
            {
                horizontalIntervall = value;
            }
        }
        public float HorizontalOffset
        {
            get
            {
                return horizontalOffset;
            }
            set
            {
                horizontalOffset = value;
            }
        }
        public float HorizontalResolution
        {
            get
            {
                return horizontalResolution;
            }
            set
            {
                horizontalResolution = value;
            }
        }
        public float VerticalIntervall
        {
            get
            {
                return verticalIntervall;
            }
            set
            {
                verticalIntervall = value;
            }
        }
        public float VerticalOffset
        {
            get
            {
                return verticalOffset;
            }
            set
            {
                verticalOffset = value;
            }
        }
        public float VerticalResolution
        {
            get
            {
                return verticalResolution;
            }
            set
            {
                verticalResolution = value;
            }
        }
        public float VerticalUnit
        {
            get
            {
                return verticalUnit;
            }
            set
            {
                verticalUnit = value;
            }
        }

        // -------------------------------------------------------------------
        public UserControlHeatChart()
        {
            InitializeComponent();
        }
        // -------------------------------------------------------------------
        public void Initialize()
        {
            // Must run before the first Update, because ValueToColor reads PaletteItems[0] and
            // PaletteItems[1].
            drawingCanvasInfo.AddVisual(_VisualInfo);
            drawingCanvas.AddVisual(_VisualGrid);
            drawingCanvas.AddVisual(_VisualPlot);

            // Stops must stay in ascending value order for the segment search in ValueToColor;
            // input there is clamped to 0..1, so the -1 stop serves only as the lower end of the
            // segment that ends at black.
            PaletteItem item = new PaletteItem(-1.0f, 128, 0, 0); //dark red
            PaletteItems.Add(item);
            item = new PaletteItem(0.0f, 0, 0, 0); //black
            PaletteItems.Add(item);
            item = new PaletteItem(0.71f, 255, 0, 0); //red
            PaletteItems.Add(item);
            item = new PaletteItem(0.88f, 0, 0, 255); //blue
            PaletteItems.Add(item);
            item = new PaletteItem(0.92f, 0, 255, 0); //green
            PaletteItems.Add(item);
            item = new PaletteItem(0.96f, 255, 255, 0); //yellow
            PaletteItems.Add(item);
            item = new PaletteItem(1.0f, 255, 255, 255); //white
            PaletteItems.Add(item);

            startTime = DateTime.Now;
            endTime = DateTime.Now;
        }

        public void SetHorizontalLine(float Y, Brush brush, string desc)
        {
            HorizontalLineY = Y;
            HorizontalLineBrush = brush;
            HorizontalLineDesc = desc;
        }

        // -------------------------------------------------------------------
        public void Update()
        {
            Plot();
        }

        // -------------------------------------------------------------------
        public void Clear()
        {
            // With no list attached nothing is reset, including the clock.
            if (samples != null)
            {
                samples.Clear();
                startTime = DateTime.Now;
                endTime = DateTime.Now;
            }
        }

        // -------------------------------------------------------------------
        private void Plot()
        {
            if (samples == null)
                return;

            // Each sample bar is pixelPerMM pixels long whatever the resolution; with
            // HorizontalResolution 2, horizontalInc is 3 pixels per horizontal unit.
            float pixelPerMM = 6;
            float horizontalInc = pixelPerMM / HorizontalResolution;

            float pixelHeightData = 20.0f;
            float pixelHeightFull = pixelHeightData/ VerticalResolution;

            DrawingContext dcGrid = _VisualGrid.RenderOpen();

            FormattedText FormattedText;

            //Horizontal grid lines + labels
            int horizontalGridOffset = (int)(((int)(VerticalOffset / VerticalIntervall) * VerticalIntervall - (int)VerticalOffset) * pixelHeightFull);
            // With the defaults, VerticalOffset 45, interval 5 and 40 pixels per unit give a grid
            // offset of (9*5-45)*40 = 0 and a line every 200 pixels; with an offset of 47 the grid
            // offset becomes (45-47)*40 = -80.
            float horizontalIncr = VerticalIntervall * pixelHeightFull;
            // The loop stops one increment short of the top, so no line is drawn within the last
            // interval.
            for (float y = 0; y < drawingCanvas.ActualHeight - horizontalIncr; y += horizontalIncr)
            {
                dcGrid.DrawLine(new Pen(Brushes.DarkGray, 1), new Point(0, drawingCanvas.ActualHeight - y + horizontalGridOffset-5), new Point(drawingCanvas.ActualWidth, drawingCanvas.ActualHeight - y + horizontalGridOffset - 5));
                // The label converts the pixel distance back to units, rounds it and adds
                // VerticalOffset, so y = 200 gives 5 + 45 = 50; it is placed at the canvas's right
                // edge.
                FormattedText = new FormattedText(((int)(y / pixelHeightFull + 0.5f) + VerticalOffset).ToString(), CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), 12, Brushes.DarkGray);
                dcGrid.DrawText(FormattedText, new Point(drawingCanvas.ActualWidth, drawingCanvas.ActualHeight - y-12));
            }
            FormattedText = new FormattedText("mA/C ", CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), 12, Brushes.Black);
            dcGrid.DrawText(FormattedText, new Point(drawingCanvas.ActualWidth-20, 2));
            

            //Vertical grid lines + labels
            horizontalGridOffset = (int)(((int)(HorizontalOffset / HorizontalIntervall) * HorizontalIntervall-HorizontalOffset) * horizontalInc);
            // The step is truncated to whole pixels, but is never less than 1, so the loop
            // below always advances.
            horizontalIncr = Math.Max(1, (int)(HorizontalIntervall * horizontalInc));
            // With HorizontalResolution 1 the scale is 6 pixels per unit, so with interval 10 and
            // HorizontalOffset 0 there is a line every 60 pixels labeled 0, 10, 20 and so on.
            for (int x = horizontalGridOffset; x < (int)(drawingCanvas.ActualWidth - horizontalIncr); x += (int)horizontalIncr)
            {
                dcGrid.DrawLine(new Pen(Brushes.DarkGray, 1), new Point(x, 0), new Point(x, drawingCanvas.ActualHeight));
                FormattedText = new FormattedText((x / horizontalInc + HorizontalOffset).ToString(), CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), 12, Brushes.DarkGray);
                dcGrid.DrawText(FormattedText, new Point(x, 0));
            }

            dcGrid.Close();

            DrawingContext dcInfo = _VisualInfo.RenderOpen();
            // Elapsed time is measured against startTime on each call, so the text advances only
            // when Update runs.
            FormattedText = new FormattedText("Elapsed time: "+DateTime.Now.Subtract(startTime).TotalSeconds.ToString("#") + "s", CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), 12, Brushes.Black);
            dcInfo.DrawText(FormattedText, new Point(60, 10));
            FormattedText = new FormattedText("Max: "+max.ToString("#.#"), CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), 12, Brushes.Black);
            dcInfo.DrawText(FormattedText, new Point(60, 30));

            float colorBarInc = 1.0f;
            // The color bar is 100 three-pixel lines, 2 pixels apart, running from 0 at the canvas
            // bottom to 99 at 198 pixels up, always fully opaque.
            for (float ii = 0; ii < 100;ii++)
            {
                Color pxColor = ValueToColor(ii * colorBarInc, true);
                dcInfo.DrawLine(new Pen(new SolidColorBrush(pxColor), 3), new Point(30, drawingCanvas.ActualHeight - ii*2), new Point(50, drawingCanvas.ActualHeight - ii * 2));
            }

            dcInfo.Close();
            // sample plots
            if (max - min == 0)
            {
                // Returning before RenderOpen leaves the plot visual showing whatever it last
                // rendered.
                return;
            }

            DrawingContext dc = _VisualPlot.RenderOpen();

            foreach (Sample s in Samples)
            {
                // Sample coordinates become pixels relative to the offsets; hValue is clamped to
                // 0..ActualHeight before being measured up from the bottom edge.
                int x = (int) ((s.x - HorizontalOffset) * horizontalInc);

                int hValue = (int)((s.y - VerticalOffset) * pixelHeightFull);
                if (hValue> drawingCanvas.ActualHeight)
                {
                    hValue = (int)drawingCanvas.ActualHeight;
                }
                if (hValue < 0)
                    hValue = 0;

                Color pxColor;
                // Without maxEnable the main bar uses a 17-pixel pen; with it the height is halved
                // to 10, both bars use 7-pixel pens, and the valueExt bar sits 10 pixels above the
                // main one.
                int pixelHeightLoc = (int)pixelHeightData;
                if (maxEnable)
                {
                    pixelHeightLoc /= 2;

                    pxColor = ValueToColor(s.valueExt / maxExt * 100.0f,s.valid); //draw max on top half
                    dc.DrawLine(new Pen(new SolidColorBrush(pxColor), pixelHeightLoc-3), new Point(x, drawingCanvas.ActualHeight - hValue - pixelHeightLoc), new Point(x + pixelPerMM, drawingCanvas.ActualHeight - hValue - pixelHeightLoc));
                }

                // A value of 30 with max 60 passes 50, which ValueToColor normalizes to 0.5,
                // inside the black-to-red segment.
                pxColor = ValueToColor(s.value / max * 100.0f, s.valid);
                dc.DrawLine(new Pen(new SolidColorBrush(pxColor), pixelHeightLoc - 3), new Point(x, drawingCanvas.ActualHeight - hValue - 1), new Point(x + pixelPerMM, drawingCanvas.ActualHeight - hValue - 1));

                // Mark ticks span pixelHeightData/2 = 10 pixels up from the bar's baseline, and
                // markExt ticks cover the next 10 pixels above.
                if (s.mark)
                {
                    dc.DrawLine(new Pen(Brushes.White, 1), new Point(x, drawingCanvas.ActualHeight-hValue), new Point(x, drawingCanvas.ActualHeight-hValue - pixelHeightData/2));
                    dc.DrawLine(new Pen(Brushes.Purple, 1), new Point(x + 1, drawingCanvas.ActualHeight - hValue), new Point(x + 1, drawingCanvas.ActualHeight - hValue - pixelHeightData / 2));
                    dc.DrawLine(new Pen(Brushes.White, 1), new Point(x + 2, drawingCanvas.ActualHeight - hValue), new Point(x + 2, drawingCanvas.ActualHeight - hValue - pixelHeightData / 2));
                }
                if (s.markExt)
                {
                    dc.DrawLine(new Pen(Brushes.White, 1), new Point(x, drawingCanvas.ActualHeight - hValue - pixelHeightData / 2), new Point(x, drawingCanvas.ActualHeight - hValue - pixelHeightData));
                    dc.DrawLine(new Pen(Brushes.Purple, 1), new Point(x + 1, drawingCanvas.ActualHeight - hValue - pixelHeightData / 2), new Point(x + 1, drawingCanvas.ActualHeight - hValue - pixelHeightData));
                    dc.DrawLine(new Pen(Brushes.White, 1), new Point(x + 2, drawingCanvas.ActualHeight - hValue - pixelHeightData / 2), new Point(x + 2, drawingCanvas.ActualHeight - hValue - pixelHeightData));
                }
            }
            dc.DrawLine(new Pen(Brushes.Purple, 1), new Point(1, 1), new Point(2, 2));

            dc.Close();

        }

        // -------------------------------------------------------------------
        private Color ValueToColor(float value, bool valid)
        {
            Color pxColor = new Color();
            // Callers pass a percentage, which is divided by 100 and clamped to 0..1, so
            // out-of-range readings saturate at the palette ends.
            float valueNormalized = value / 100.0f;
            if (valueNormalized > 1)
                valueNormalized = 1;
            if (valueNormalized < 0)
                valueNormalized = 0;

            if (valid)
            {
                pxColor.A = 255;
            }
            else
            {
                pxColor.A = 96;
            }
                

            // The first segment is the default, and the scan then picks the adjacent pair with
            // prev.value < v <= item.value; with ascending stops exactly one pair matches, and for
            // v = 0 it is the -1 to 0 segment, which yields black.
            PaletteItem paleteItemFrom=PaletteItems[0];
            PaletteItem palleteItemTo=PaletteItems[1];
            PaletteItem palleteItemPrev = PaletteItems[0];

            foreach (PaletteItem item in PaletteItems)
            {
                if (item.value >= valueNormalized && palleteItemPrev.value<valueNormalized)
                {
                    paleteItemFrom = palleteItemPrev;
                    palleteItemTo = item;
                }
                palleteItemPrev = item;
            }

            // Each channel is interpolated linearly: for v = 0.8 in the red (0.71) to blue (0.88)
            // segment the red slope is -255/0.17 = -1500, giving R about 255 - 135 = 120, G 0 and
            // B about 135.
            float pRed = (palleteItemTo.r - paleteItemFrom.r) / (palleteItemTo.value - paleteItemFrom.value);
            float pGreen = (palleteItemTo.g - paleteItemFrom.g) / (palleteItemTo.value - paleteItemFrom.value);
            float pBlue = (palleteItemTo.b - paleteItemFrom.b) / (palleteItemTo.value - paleteItemFrom.value);

            // The byte casts truncate fractional channel values.
            pxColor.R = (byte)(pRed * (valueNormalized - paleteItemFrom.value) + paleteItemFrom.r);
            pxColor.G = (byte)(pGreen * (valueNormalized - paleteItemFrom.value) + paleteItemFrom.g);
            pxColor.B = (byte)(pBlue * (valueNormalized - paleteItemFrom.value) + paleteItemFrom.b);

            return pxColor;

        }
    }
}
