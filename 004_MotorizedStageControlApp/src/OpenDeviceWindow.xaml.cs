using System.Windows;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// Lists the connected stage boards; its DataContext is a VMOpenDevice
    /// </summary>
    public partial class OpenDeviceWindow : Window
    {
        public OpenDeviceWindow()
        {
            InitializeComponent();
        }
    }
}
