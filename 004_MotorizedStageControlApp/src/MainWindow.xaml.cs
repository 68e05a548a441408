using System.Windows;

namespace MotorizedStageControlApp
{
    /// <summary>
    /// The main window: menu, toolbar and one tab for each open stage. Its DataContext is
    /// VMMain.Instance, set by App.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = App.GetProgramTitleString();
        }
    }
}
