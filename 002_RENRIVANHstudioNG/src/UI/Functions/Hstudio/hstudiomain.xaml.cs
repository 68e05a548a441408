/*
 * Main window, sized at creation to 80% of the first listed screen in each dimension; the Exit
 * menu item closes it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using MahApps.Metro.Controls;

using RENRIVAN.HstudioNG.Services;
using RENRIVAN.UIBase;

using System.Windows.Forms;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Window that hosts the main control for the application.
    /// </summary>
    public partial class HstudioMain : MetroWindow
    {
        public HstudioMain()
        {
            InitializeComponent();

            // For a 1920 × 1080 screen this gives 1536 × 864.
            this.Height = Screen.AllScreens.ElementAt(0).Bounds.Height * 0.8;
            this.Width = Screen.AllScreens.ElementAt(0).Bounds.Width * 0.8;
        }

        private void mnuExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
