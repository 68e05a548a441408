/*
 * Code-behind for a MahApps MetroWindow whose constructor only loads the XAML-defined content
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// Interaction logic for ManageConditionWindow.xaml
    /// </summary>
    public partial class ManageConditionWindow : MahApps.Metro.Controls.MetroWindow
    {
        public ManageConditionWindow()
        {
            InitializeComponent();
        }
    }
}
