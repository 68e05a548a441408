/*
 * Code-behind of the licence manager window; it only loads the window's XAML content.
 */
using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.License
{
	/// <summary>
	/// Window of VMLicenseManager.
	/// </summary>
	public partial class LicenseManagerDialog : MetroWindow
	{
		public LicenseManagerDialog()
		{
			InitializeComponent();
		}
	}
}
