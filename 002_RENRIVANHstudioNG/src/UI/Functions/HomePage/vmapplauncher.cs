/*
 * Holds the view models for launcher tiles: a base with title, category, icon, selection and
 * visibility state, and a licensed variant that reads its status from an owning app object. The
 * licensed variant turns that app's single license status into one boolean per state for binding.
 * It re-raises all of its property notifications whenever the app reports a LicenseStatus change.
 * Its manage-license command only raises an event, and whoever subscribes handles it.
 */
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.HomePage
{
	public class VMLicensedAppLauncher : VMAppLauncher
	{
		protected IApp mOwningApp = null;
		public event Action RequestManageLicense;

		public bool IsLicenseUnknown
		{
			get
			{
				if (mOwningApp == null)
				{
					return false;
				}
				else
				{
					return mOwningApp.LicenseStatus == AppLicenceStatus.Unknown;
				}
			}
		}

		public bool IsNotActivated
		{
			get
			{
				if (mOwningApp == null)
				{
					return false;
				}
				else
				{
					return mOwningApp.LicenseStatus == AppLicenceStatus.NotActivated;
				}
			}
		}

		public bool IsLicenseExpired
		{
			get
			{
				if (mOwningApp == null)
				{
					return false;
				}
				else
				{
					return mOwningApp.LicenseStatus == AppLicenceStatus.LicenceExpired;
				}
			}
		}

		public bool IsNotLicensed
		{
			get
			{
				if (mOwningApp == null)
				{
					return false;
				}
				else
				{
					return mOwningApp.LicenseStatus == AppLicenceStatus.NotLicensed;
				}
			}
		}

		public bool IsLicensed
		{
			get
			{
				// When there is no owning app, this is the only flag that is true, so
				// IsNotAvailable is then false.
				if (mOwningApp == null)
				{
					return true;
				}
				else
				{
					return mOwningApp.LicenseStatus == AppLicenceStatus.Licensed;
				}
			}
		}

		public bool IsNotAvailable
		{
			get
			{
				return !this.IsLicensed;
			}
		}

		public ICommand ManageLicenseCommand
		{
			get
			{
				// The command only raises RequestManageLicense, so with no subscriber, running it
				// does nothing.
				return new RelayCommand((p) => this.RequestManageLicense?.Invoke());
			}
		}

		public VMLicensedAppLauncher(IApp owningApp)
		{
			// Save linking...
			this.mOwningApp = owningApp;

			// Recompute...
			this.mOwningApp.PropertyChanged += (s, e) =>
			{
				// Only a LicenseStatus change triggers a refresh, and then every property is
				// re-notified, since all the flags derive from that one value.
				if (e.PropertyName == nameof(this.mOwningApp.LicenseStatus))
				{
					this.NotifyAllPropertiesChanged();
				}
			};
		}
	}

	public class VMAppLauncher : VMBase
	{
		// Component/application state
		private bool mIsSelected;
		private bool mOnlyShowWithFlsInstrument;
		private Visibility mAppVisibility;

		public string Title { get; protected set; }
		public Categories Category { get; protected set; }
		public string IconPath { get; protected set; }
		public bool IsSelected { get { return mIsSelected; } set { SetProperty(ref mIsSelected, value); } }
		public bool OnlyShowWithFlsInstrument { get { return mOnlyShowWithFlsInstrument; } set { SetProperty(ref mOnlyShowWithFlsInstrument, value); } }
		public Visibility AppVisibility { get { return mAppVisibility; } set { SetProperty(ref mAppVisibility, value); } }
		public enum Categories
		{
			GuidedEndPoint,
			GuidedKinetic,
			InDepthAnalysis,
			Other
		}
	}
}
