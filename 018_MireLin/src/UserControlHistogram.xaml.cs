using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MireLin
{
    /// <summary>
    /// Shows the grey-level histogram of the live camera frame. After Initialize it redraws on each
    /// new frame of App.modelMain, which announces a frame by its Contrast.
    /// </summary>
    public partial class UserControlHistogram : UserControl
    {
        DrawingVisual _VisualHistogram = new DrawingVisual();

        public UserControlHistogram()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run once, after App.modelMain is set.
        /// </summary>
        public void Initialize()
        {
            drawingCanvasHistogram.AddVisual(_VisualHistogram);
            App.modelMain.PropertyChanged += HandleModelMainPropertyChanged;
        }

        private void HandleModelMainPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Contrast":
                    Plot(App.modelMain.HistogramBuffer);
                    break;
            }
        }

        /// <summary>
        /// One vertical line per grey level, scaled so the fullest bin reaches the top.
        /// </summary>
        private void Plot(int[] histogram)
        {
            int max = 1;
            foreach (int count in histogram)
            {
                if (count > max)
                    max = count;
            }

            double width = drawingCanvasHistogram.ActualWidth;
            double height = drawingCanvasHistogram.ActualHeight;
            Pen pen = new Pen(Brushes.Black, 1);

            DrawingContext dc = _VisualHistogram.RenderOpen();
            for (int i = 0; i < histogram.Length; i++)
            {
                double x = i * width / histogram.Length;
                dc.DrawLine(pen, new Point(x, height), new Point(x, height - height * histogram[i] / max));
            }
            dc.Close();
        }
    }
}
