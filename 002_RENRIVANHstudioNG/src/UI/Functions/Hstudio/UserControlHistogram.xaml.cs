/*
 * Holds a histogram array and a low and high dynamic-range bound that callers set, together with a
 * helper that draws one filled, outlined rectangle into a DrawingVisual.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for UserControlHistogram.xaml
    /// </summary>
    public partial class UserControlHistogram : System.Windows.Controls.UserControl
    {
        // fields for stored histogram
        int[] histogram;
        double dynamicRangeLow;
        double dynamicRangeHigh;

        // properties for external use
        public int[] Histogram
        {   get { return histogram; }
            set { histogram = value; }
        }

        public double DynamicRangeLow
        {
            get { return dynamicRangeLow; }
            set { dynamicRangeLow = value; }
        }

        public double DynamicRangeHigh
        {
            get { return dynamicRangeHigh; }
            set { dynamicRangeHigh = value; }
        }

        public UserControlHistogram()
        {
            InitializeComponent();
        }

        private void DrawHistogram()
        {
            foreach(int value in histogram)
            {

            }
            
        }

        /// <summary>
        /// RenderOpen replaces whatever the visual held before, so each visual ends up showing only
        /// the latest rectangle drawn into it.
        /// </summary>
        private void DrawRectangle(System.Windows.Media.DrawingVisual visual, double x, double y, double width, double height, Brush fillBrush, Pen linePen)
        {
            using (var dc = visual.RenderOpen())
            {
                Rect rect = new Rect(x, y, width, height);
                dc.DrawRectangle(fillBrush, linePen, rect);
            }
            
        }
    }
}
