/*
 * Code-behind for a Metro-styled window that only loads its XAML-defined content.
 */
using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    public partial class ChangeDatabaseDialog : MetroWindow
    {
        public ChangeDatabaseDialog()
        {
            InitializeComponent();
        }
    }
}
