/*
 * Code-behind for the image export window; its only logic is the constructor, which loads the
 * window's XAML-defined content.
 */
using MahApps.Metro.Controls;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for ExportImagesWindow.xaml
    /// </summary>
    public partial class ExportImagesWindow : MetroWindow
    {
        public ExportImagesWindow()
        {
            InitializeComponent();
        }
    }
}
