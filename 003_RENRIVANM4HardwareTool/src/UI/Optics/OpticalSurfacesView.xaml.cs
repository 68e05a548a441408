/*
 * Code-behind for a WPF user control; all content comes from its XAML markup.
 */
using System.Windows;
using System.Windows.Controls; 

namespace RENRIVAN.M4HardwareTool.UI.Optics
{
    /// <summary>
    /// OpticalSurfacesView.xaml 的交互逻辑
    /// </summary>
    public partial class OpticalSurfacesView : UserControl
    {
        public OpticalSurfacesView()
        {  
            // Builds the declared visual tree before the control is shown.
            InitializeComponent(); 
        }
    }
}
