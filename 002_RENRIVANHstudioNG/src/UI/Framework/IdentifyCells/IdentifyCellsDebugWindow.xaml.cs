using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Framework.IdentifyCells
{
    /// <summary>
    /// Interaction logic for IdentifyCellsDebugWindow.xaml
    /// </summary>
    public partial class IdentifyCellsDebugWindow : MetroWindow
    {
        /// <summary>
        /// Initializes all components in a new instance of the <see cref="IdentifyCellsDebugWindow"/> class
        /// </summary>
        public IdentifyCellsDebugWindow()
        {
            // Loads the XAML resources, including the setting templates the template selector
            // looks up by key.
            InitializeComponent();
        }

        /// <summary>
        /// Handles the Click event of the btn control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void btnClick(object sender, RoutedEventArgs e)
        {
            // Handler for the Close button declared in the XAML.
            Close();
        }
    }
}
