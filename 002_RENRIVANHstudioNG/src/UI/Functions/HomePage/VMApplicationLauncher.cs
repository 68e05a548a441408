using System;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.HomePage
{
	/// <summary>
	/// Home page tile of one application of the registry. It launches only while the application
	/// is licensed and canLaunch allows it.
	/// </summary>
	public class VMApplicationLauncher : VMLicensedAppLauncher
	{
		private Func<Task> mLaunch;
		private Func<bool> mCanLaunch;

		public ICommand LaunchCommand
		{
			get { return new RelayCommand(async (p) => await mLaunch(), (p) => IsLicensed && mCanLaunch()); }
		}

		public VMApplicationLauncher(IApp owningApp, string title, Categories category, string iconPath, Func<Task> launch, Func<bool> canLaunch)
			: base(owningApp)
		{
			Title = title;
			Category = category;
			IconPath = iconPath;
			mLaunch = launch;
			mCanLaunch = canLaunch;
		}
	}
}
