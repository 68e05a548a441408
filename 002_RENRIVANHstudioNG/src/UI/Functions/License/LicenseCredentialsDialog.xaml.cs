using System.Windows;
using MahApps.Metro.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.License
{
	/// <summary>
	/// Window of VMLicenseCredentials. A PasswordBox cannot be bound, so the password is handed
	/// over here.
	/// </summary>
	public partial class LicenseCredentialsDialog : MetroWindow
	{
		public LicenseCredentialsDialog()
		{
			InitializeComponent();
		}

		private void HandlePasswordChanged(object sender, RoutedEventArgs e)
		{
			if (DataContext is VMLicenseCredentials vm)
			{
				vm.Password = PART_Password.Password;
			}
		}
	}
}
