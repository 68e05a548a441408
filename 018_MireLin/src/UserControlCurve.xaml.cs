/*
 * Keeps a growing list of samples and, on each Update, redraws two drawing visuals from scratch.
 * The grid visual holds the 0..100 scale, the reference line and the legends; the plot visual
 * holds one line segment per pair of neighbouring samples for each curve. Initialize must run once
 * before anything drawn can show on the canvas. AddSample, SetHorizontalLine and Clear change only
 * the stored state, and the canvas shows the change at the next Update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MireLin
{
    /// <summary>
    /// Plots the log session: one sample a second of contrast (with its min-max spread), laser and
    /// board temperature and TEC output, on one 0..100 axis, with a horizontal reference line.
    /// </summary>
    public partial class UserControlCurve : UserControl
    {
        // -------------------------------------------------------------------
        public class Sample
        {
            /// <summary>
            /// Every value shares the 0..100 axis, and ToY clamps values outside it, so a reading
            /// above 100 shows as a flat line along the top.
            /// </summary>
            public float contrast;
            /// <summary>
            /// Used only when SDEnable1 is set, as a vertical bar at the sample's x.
            /// </summary>
            public float min1;
            public float max1;
            public float laserTemp;
            public float boardTemp;
            public float TEC;
        }

        // -------------------------------------------------------------------
        List<Sample> samples = new List<Sample>();

        /// <summary>
        /// Each Plot reopens both visuals with RenderOpen, which replaces their earlier content
        /// instead of adding to it.
        /// </summary>
        DrawingVisual _VisualGrid = new DrawingVisual();
        DrawingVisual _VisualPlot = new DrawingVisual();

        float HorizontalLineY = 0.0f;
        Brush HorizontalLineBrush = Brushes.Red;
        string HorizontalLineDesc = "";

        /// <summary>
        /// The x axis holds at least this many samples: ten minutes at one a second.
        /// </summary>
        const int minSampleSpan = 600;
        const float maxValue = 100;

        /// <summary>
        /// Drawn top-left in blue, red and green, the colours of the contrast, laser temperature
        /// and board temperature curves; the grey TEC curve has no legend.
        /// </summary>
        public string Legend1 = "";
        public string Legend2 = "";
        public string Legend3 = "";
        /// <summary>
        /// Draws the min-max spread of the contrast behind its curve.
        /// </summary>
        public bool SDEnable1 = false;

        // -------------------------------------------------------------------
        public UserControlCurve()
        {
            InitializeComponent();
        }

        // -------------------------------------------------------------------
        public void Initialize()
        {
            drawingCanvas.AddVisual(_VisualGrid);
            drawingCanvas.AddVisual(_VisualPlot);
        }

        /// <summary>
        /// Takes effect at the next Update.
        /// </summary>
        public void SetHorizontalLine(float Y, Brush brush, string desc)
        {
            HorizontalLineY = Y;
            HorizontalLineBrush = brush;
            HorizontalLineDesc = desc;
        }

        public void AddSample(Sample sample)
        {
            // The new sample appears only after the next Update.
            samples.Add(sample);
        }

        // -------------------------------------------------------------------
        public void Update()
        {
            Plot();
        }

        // -------------------------------------------------------------------
        public void Clear()
        {
            // The old curves stay on the canvas until the next Update redraws them.
            samples.Clear();
        }

        // -------------------------------------------------------------------
        private void Plot()
        {
            double width = drawingCanvas.ActualWidth;
            double height = drawingCanvas.ActualHeight;
            // The x scale covers at least 600 samples, so a short session fills the width from the
            // left. With a width of 1200 and 300 samples, xInc is 2 and the last point sits at x
            // 598. With 2400 samples, xInc is 0.5 and the whole session is squeezed to fit.
            double xInc = width / Math.Max(minSampleSpan, samples.Count);
            Typeface typeface = new Typeface("Verdana");

            DrawingContext dcGrid = _VisualGrid.RenderOpen();
            // Grid lines fall at 0, 10, … 100, and their labels sit at width + 2, just right of
            // the canvas area.
            for (int v = 0; v <= maxValue; v += 10)
            {
                double y = ToY(v, height);
                dcGrid.DrawLine(new Pen(Brushes.LightGray, 1), new Point(0, y), new Point(width, y));
                FormattedText label = new FormattedText(v.ToString(), CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, typeface, 12, Brushes.DarkGray);
                dcGrid.DrawText(label, new Point(width + 2, y - 8));
            }
            double lineY = ToY(HorizontalLineY, height);
            dcGrid.DrawLine(new Pen(HorizontalLineBrush, 1), new Point(0, lineY), new Point(width, lineY));
            dcGrid.DrawText(new FormattedText(HorizontalLineDesc, CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, typeface, 12, HorizontalLineBrush), new Point(4, lineY - 16));

            string[] legends = { Legend1, Legend2, Legend3 };
            Brush[] brushes = { Brushes.Blue, Brushes.Red, Brushes.Green };
            for (int i = 0; i < legends.Length; i++)
            {
                dcGrid.DrawText(new FormattedText(legends[i], CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, typeface, 12, brushes[i]), new Point(4, 4 + i * 16));
            }
            dcGrid.Close();

            DrawingContext dc = _VisualPlot.RenderOpen();
            // The loop starts at 1 because each step draws the segment from the previous sample,
            // so fewer than two samples draw no curves. The spread bar belongs to s1, so the first
            // sample never gets one.
            for (int i = 1; i < samples.Count; i++)
            {
                double x0 = (i - 1) * xInc;
                double x1 = i * xInc;
                Sample s0 = samples[i - 1];
                Sample s1 = samples[i];
                if (SDEnable1)
                {
                    // The bar is as thick as one sample step, with 1 pixel as the minimum, so
                    // neighbouring bars touch and form a band.
                    dc.DrawLine(new Pen(Brushes.LightBlue, Math.Max(1, xInc)), new Point(x1, ToY(s1.min1, height)), new Point(x1, ToY(s1.max1, height)));
                }
                dc.DrawLine(new Pen(Brushes.Blue, 1), new Point(x0, ToY(s0.contrast, height)), new Point(x1, ToY(s1.contrast, height)));
                dc.DrawLine(new Pen(Brushes.Red, 1), new Point(x0, ToY(s0.laserTemp, height)), new Point(x1, ToY(s1.laserTemp, height)));
                dc.DrawLine(new Pen(Brushes.Green, 1), new Point(x0, ToY(s0.boardTemp, height)), new Point(x1, ToY(s1.boardTemp, height)));
                dc.DrawLine(new Pen(Brushes.Gray, 1), new Point(x0, ToY(s0.TEC, height)), new Point(x1, ToY(s1.TEC, height)));
            }
            dc.Close();
        }

        /// <summary>
        /// Canvas y of a value, clamped to the 0..100 axis.
        /// </summary>
        private static double ToY(float value, double height)
        {
            if (value < 0)
                value = 0;
            if (value > maxValue)
                value = maxValue;
            // WPF y grows downwards, so 0 maps to the bottom and 100 to the top. With a height of
            // 200, a value of 25 gives y 150.
            return height - value / maxValue * height;
        }
    }
}
