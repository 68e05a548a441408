using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.ImageViewer
{
    /// <summary>
    /// Window of VMMovieExport: how the frames are drawn, the frame rate, format and quality.
    /// </summary>
    public partial class MovieExportWindow : MetroWindow
    {
        public MovieExportWindow()
        {
            InitializeComponent();
        }
    }
}
