/*
 * Sets up the movie export window and gives its frame-rate slider a tick at every whole value from
 * 1 to 30, with the slider's minimum and maximum taken from the first and last tick.
 */
using MahApps.Metro.Controls;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for ExportMovieWindow.xaml
    /// </summary>
    public partial class ExportMovieWindow : MetroWindow
    {
        public ExportMovieWindow()
        {
            InitializeComponent();

            DoubleCollection ticks = new DoubleCollection();
            for (int i = 1; i <= 30; i++)
            {
                ticks.Add(i);
            }
            sliFrameRate.Ticks = ticks;
            sliFrameRate.Minimum = ticks[0];
            sliFrameRate.Maximum = ticks[ticks.Count - 1];
        }
    }
}
