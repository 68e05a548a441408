using System.Windows.Input;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.License
{
	/// <summary>
	/// Asks for the licence ID and password. IsAccepted tells whether the user accepted.
	/// </summary>
	public class VMLicenseCredentials : VMView
	{
		private IUIServices mUIServices;
		private string mUser;
		private string mPassword;
		private string mAcceptText = "OK";

		public string User
		{
			get { return mUser; }
			set { SetProperty(ref mUser, value); }
		}

		public string Password
		{
			get { return mPassword; }
			set { SetProperty(ref mPassword, value); }
		}

		public string AcceptText
		{
			get { return mAcceptText; }
			set { SetProperty(ref mAcceptText, value); }
		}

		public bool IsAccepted { get; set; }

		public ICommand AcceptCommand
		{
			get
			{
				// Both fields must be filled in.
				return new RelayCommand(
					(p) => { IsAccepted = true; CloseView(); },
					(p) => !string.IsNullOrWhiteSpace(User) && !string.IsNullOrEmpty(Password));
			}
		}

		public ICommand CancelCommand
		{
			get { return new RelayCommand((p) => { IsAccepted = false; CloseView(); }); }
		}

		/// <summary>
		/// licenseId pre-fills the user field; it may be null.
		/// </summary>
		public VMLicenseCredentials(IUIServices uiServices, string licenseId)
		{
			mUIServices = uiServices;
			mUser = licenseId;
		}
	}
}
