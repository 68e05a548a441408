using System.Windows;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// Shows and edits the stage configuration file; its DataContext is a VMConfigFile
    /// </summary>
    public partial class ConfigFileWindow : Window
    {
        public ConfigFileWindow()
        {
            InitializeComponent();
        }
    }
}
