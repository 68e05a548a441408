using MahApps.Metro.Controls;

namespace RENRIVAN.M4HardwareTool.UI
{
	/// <summary>
	/// Main application window
	/// </summary>
	public partial class MainWindow : MetroWindow
	{
		public MainWindow()
		{
			// Loads the window content defined in XAML. Named elements are only usable after this
			// call.
			InitializeComponent();
		}
	}
}
