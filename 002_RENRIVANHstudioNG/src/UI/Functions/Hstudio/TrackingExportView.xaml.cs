/*
 * Code-behind for a MetroWindow whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using MahApps.Metro.Controls;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public partial class TrackingExportView : MetroWindow
    {
        public TrackingExportView()
        {
            InitializeComponent();
        }
    }
}
