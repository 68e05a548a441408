/*
 * WPF user control code-behind with no logic beyond loading its XAML layout.
 */
using System.Windows; 
using System.Windows.Controls;

namespace RENRIVAN.M4HardwareTool.UI.Optics
{
    /// <summary>
    /// OpticsPageView.xaml 的交互逻辑
    /// </summary>
    public partial class OpticsPageView : UserControl
    {
        public OpticsPageView()
        { 
            // Must run first so markup elements and bindings exist.
            InitializeComponent();
        }
    } 
}
