using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.HstudioNG.UI.Functions.ResultsPage;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.HomePage
{
	/// <summary>
	/// The main window's pages: the home page, the results list, and the experiment views and
	/// assays opened from them; with the licence manager, application log, database manager and
	/// exit. The results list and database manager follow the product configuration, which the
	/// licence sets.
	/// </summary>
	public class VMMain : VMViewPage
	{
		private IApplication mApplication;

		private IInstrumentList mInstruments;

		public VMHomePage Home { get; }

		public VMResultsListPage Results { get; }

		public IProductConfig ProductConfig => mApplication.ProductConfig;

		public ILicenseService License => mApplication.LicenseService;

		public bool IsDeveloperMode => mApplication.IsDeveloperMode;

		public bool IsBuiltInM4EmulatorEnabled
		{
			get { return mApplication.IsBuiltInM4EmulatorEnabled; }
			set { mApplication.IsBuiltInM4EmulatorEnabled = value; NotifyPropertyChanged(); }
		}

		public ICommand ShowLicenseManagerCommand
		{
			get { return new RelayCommand(async (p) => await mApplication.ShowLicenseManager()); }
		}

		public ICommand ShowApplicationLogCommand
		{
			get { return new RelayCommand(async (p) => await mApplication.ShowApplicationLogView()); }
		}

		public ICommand ShowDatabaseManagerCommand
		{
			get { return new RelayCommand(async (p) => await mApplication.ShowDatabaseHandler(), (p) => ProductConfig.FeatureDatabaseManager); }
		}

		/// <summary>
		/// The instrument wizards work on the first M4 of the instrument list.
		/// </summary>
		private IHoloMonitorM4 Instrument => mInstruments.Instruments.OfType<IHoloMonitorM4>().FirstOrDefault();

		public ICommand ShowCalibrationWizardCommand
		{
			get { return new RelayCommand(async (p) => await mApplication.ShowCalibrationWizardAsync(Instrument), (p) => Instrument != null && ProductConfig.FeatureInstrument); }
		}

		public ICommand ShowLaserCalibrationWizardCommand
		{
			get { return new RelayCommand(async (p) => await mApplication.ShowLaserCalibrationWizard(Instrument), (p) => Instrument != null && ProductConfig.FeatureInstrument); }
		}

		public ICommand ShowObjectiveCleaningWizardCommand
		{
			get { return new RelayCommand(async (p) => await mApplication.ShowObjectiveCleaningWizard(Instrument), (p) => Instrument != null && ProductConfig.FeatureInstrument); }
		}

		public ICommand ShowSelectHolderRevisionCommand
		{
			get { return new RelayCommand(async (p) => await mApplication.ShowSelectHolderRevisionAsync(Instrument), (p) => Instrument != null && ProductConfig.FeatureInstrument); }
		}

		public ICommand ExitCommand
		{
			get { return new RelayCommand((p) => mApplication.ExitApplication()); }
		}

		/// <summary>
		/// startAssay opens the experiment selection of an assay type.
		/// </summary>
		public VMMain(IApplication application, IInstrumentList instruments, Func<AssayType, Task> startAssay, IUIServices uiServices)
		{
			mApplication = application;
			mInstruments = instruments;
			ViewTitle = "App Suite";

			Home = new VMHomePage(application, instruments, startAssay);
			var analyses = new VMExperimentAnalyses(application.AnalysisStores, application.AnalysisFactory, application.ApplicationRegistry, uiServices, this);
			Results = new VMResultsListPage(application.ExperimentStore, analyses, application.Colorsets, uiServices,
				application.Databases, application.HstudioControl, application) { ViewTitle = "Results" };
			AddChildViews(new VMViewPage[] { Home, Results });
			Page.SelectFirstChild();

			ProductConfig.PropertyChanged += (s, e) => UpdateFeatures();
			UpdateFeatures();
		}

		/// <summary>
		/// Adds the page and selects it, or selects it when it is open already. The page is taken
		/// out again, and disposed, when it asks to close.
		/// </summary>
		public void ShowPage(VMViewPage page)
		{
			if (!Page.ChildViews.Contains(page))
			{
				page.RequestCloseView += () => ClosePage(page);
				AddChildView(page);
			}
			page.ActivateView();
		}

		public void ClosePage(VMViewPage page)
		{
			if (Page.ChildViews.Contains(page) && !page.OnViewClosing())
			{
				Page.RemoveChildPage(page.Page);
				page.OnViewClosed();
				(page as IDisposable)?.Dispose();
			}
		}

		private void UpdateFeatures()
		{
			Results.Page.IsEnabled = ProductConfig.FeatureResultsList;
			NotifyAllPropertiesChanged();
		}
	}
}
