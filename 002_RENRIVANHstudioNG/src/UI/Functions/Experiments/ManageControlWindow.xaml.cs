/*
 * Code-behind for another MahApps MetroWindow; its constructor only calls InitializeComponent to
 * build the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// Interaction logic for ManageControlWindow.xaml
    /// </summary>
    public partial class ManageControlWindow : MahApps.Metro.Controls.MetroWindow
    {
        public ManageControlWindow()
        {
            InitializeComponent();
        }
    }
}
