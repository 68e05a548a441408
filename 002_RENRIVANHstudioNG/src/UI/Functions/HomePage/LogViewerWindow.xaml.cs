using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.HomePage
{
	/// <summary>
	/// Window of VMLogViewer.
	/// </summary>
	public partial class LogViewerWindow : MetroWindow
	{
		public LogViewerWindow()
		{
			InitializeComponent();
		}
	}
}
