/*
 * WPF user control code-behind whose constructor only loads the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls; 

namespace RENRIVAN.M4HardwareTool.UI.Optics
{
    /// <summary>
    /// OpticalAlignmentView.xaml 的交互逻辑
    /// </summary>
    public partial class OpticalAlignmentView : UserControl
    {
        public OpticalAlignmentView()
        {
            // Named markup elements exist only after this call.
            InitializeComponent();
        }  
         

    }
}
