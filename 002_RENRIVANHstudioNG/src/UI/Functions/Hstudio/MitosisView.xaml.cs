/*
 * Code-behind for a MetroWindow whose constructor only loads its XAML-defined layout through
 * InitializeComponent.
 */
using MahApps.Metro.Controls;
using RENRIVAN.HstudioNG.UI.Framework.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public partial class MitosisView : MetroWindow
    {
        public MitosisView()
        {
            InitializeComponent();
        }
    }
}
