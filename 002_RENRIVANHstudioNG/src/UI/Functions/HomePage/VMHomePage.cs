/*
 * Builds the home page's tiles from the application registry and keeps their state current. The
 * constructor makes one tile per assay of each registered application, plus four Hstudio tiles,
 * and each tile opens the licence manager when asked. A tile reads the product configuration each
 * time it checks whether it can launch, so licence changes need no rebuild. Tile visibility
 * depends on the connected instruments and is recomputed whenever the instrument list changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.HomePage
{
	/// <summary>
	/// The home page: one tile for each application of the registry. A tile launches while its
	/// application is licensed and the product configuration, which the licence sets, allows it.
	/// </summary>
	public class VMHomePage : VMViewPage
	{
		private IApplication mApplication;
		private IInstrumentList mInstruments;

		public ObservableCollection<VMApplicationLauncher> Launchers { get; } = new ObservableCollection<VMApplicationLauncher>();

		public IProductConfig ProductConfig => mApplication.ProductConfig;

		/// <summary>
		/// startAssay opens the experiment selection of an assay type.
		/// </summary>
		public VMHomePage(IApplication application, IInstrumentList instruments, Func<AssayType, Task> startAssay)
		{
			mApplication = application;
			ViewTitle = "Home";
			mInstruments = instruments;
			IApplicationRegistry registry = application.ApplicationRegistry;
			IHstudioControl hstudio = application.HstudioControl;

			foreach (IApp app in registry.Applications)
			{
				foreach (IAssayInfo assay in app.Assays)
				{
					// The lambda captures the foreach variable assay, which is fresh on each
					// iteration, so each tile starts its own assay type. Assay tiles need both the
					// applications feature and the instrument feature.
					var launcher = new VMApplicationLauncher(app, assay.NameShort, CategoryOf(assay), assay.IconPath,
						() => startAssay(assay.Type), () => ProductConfig.FeatureApplications && ProductConfig.FeatureInstrument)
					{
						OnlyShowWithFlsInstrument = assay.Type == AssayType.FluorescenceCapture,
					};
					launcher.RequestManageLicense += () => mApplication.ShowLicenseManager();
					Launchers.Add(launcher);
				}
			}

			// The Hstudio applications carry no assay; their tiles open the Hstudio window.
			AddHstudioLauncher(registry.Hstudio, "Hstudio", "/Resources/Images/Hstudio/identifycells.png", () => hstudio.Show());
			// These tiles take their title and icon from the assay type's info; only the plain
			// Hstudio tile above passes its own.
			AddHstudioLauncher(registry.HstudioTracking, AssayType.Tracking, () => hstudio.ShowTracking());
			AddHstudioLauncher(registry.HstudioMorphology, AssayType.Morphology, () => hstudio.ShowMorphology());
			AddHstudioLauncher(registry.HstudioWoundHealing, AssayType.WoundHealing, () => hstudio.ShowWoundHealing());

			((INotifyCollectionChanged)mInstruments.Instruments).CollectionChanged += (s, e) => UpdateAppVisibility();
			// Any change to the product configuration raises change notification for every
			// property of the page.
			ProductConfig.PropertyChanged += (s, e) => NotifyAllPropertiesChanged();
			// Sets visibility once for the instruments already present, because the handler above
			// only runs on later changes.
			UpdateAppVisibility();
		}

		private void AddHstudioLauncher(IApp app, AssayType assayType, Func<Task> launch)
		{
			IAssayInfo info = AssayInfo.FromType(assayType);
			AddHstudioLauncher(app, info.NameShort, info.IconPath, launch);
		}

		private void AddHstudioLauncher(IApp app, string title, string iconPath, Func<Task> launch)
		{
			// Hstudio tiles are always in-depth analysis and need only the applications feature,
			// not the instrument feature.
			var launcher = new VMApplicationLauncher(app, title, VMAppLauncher.Categories.InDepthAnalysis, iconPath, launch, () => ProductConfig.FeatureApplications);
			launcher.RequestManageLicense += () => mApplication.ShowLicenseManager();
			Launchers.Add(launcher);
		}

		private static VMAppLauncher.Categories CategoryOf(IAssayInfo assay)
		{
			if (AssayInfo.IsInDepthAssay(assay.Type))
			{
				return VMAppLauncher.Categories.InDepthAnalysis;
			}
			// Assays that are not in-depth are split by their long name: one starting with
			// "Kinetic" is guided kinetic, and any other is guided end point.
			return assay.NameLong.StartsWith("Kinetic") ? VMAppLauncher.Categories.GuidedKinetic : VMAppLauncher.Categories.GuidedEndPoint;
		}

		/// <summary>
		/// Tiles that need a fluorescence instrument show only while one is connected.
		/// </summary>
		private void UpdateAppVisibility()
		{
			// True when any connected M4 has a fluorescence module; other instrument kinds never
			// count.
			bool hasFls = mInstruments.Instruments.OfType<IHoloMonitorM4>().Any(i => i.HasFluorescenceModule);
			foreach (var launcher in Launchers)
			{
				// Unflagged tiles stay visible; flagged ones, the fluorescence capture assays,
				// collapse while no such instrument is connected.
				launcher.AppVisibility = !launcher.OnlyShowWithFlsInstrument || hasFls ? Visibility.Visible : Visibility.Collapsed;
			}
		}
	}
}
