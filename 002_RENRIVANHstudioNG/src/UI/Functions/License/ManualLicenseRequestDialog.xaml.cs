/*
 * Code-behind of the manual licence request window; it only loads its XAML content.
 */
using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.License
{
	/// <summary>
	/// Window of VMManualLicenseRequest.
	/// </summary>
	public partial class ManualLicenseRequestDialog : MetroWindow
	{
		public ManualLicenseRequestDialog()
		{
			InitializeComponent();
		}
	}
}
