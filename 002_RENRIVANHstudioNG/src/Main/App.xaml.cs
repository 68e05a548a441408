/*
 * Starts the program in two calls that must run in order. Initialize fixes the paths, opens the
 * application log, prepares the database connections and builds the services that need no UI
 * context. OnStartup then builds the services that capture SynchronizationContext.Current, the UI
 * services, the window registrations and the main window, because it reads Paths and fields that
 * Initialize set. Services are built in dependency order, kept in the private fields and handed
 * out through the IApplication members. The instrument lookup runs in the background from
 * OnStartup until OnExit cancels it, and OnExit also closes all logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Capture.Reconstruction;
using RENRIVAN.Common;
using RENRIVAN.Common.Log;
using RENRIVAN.HAL.InstrumentLookup;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Vessel;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework.IdentifyCells;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement;
using RENRIVAN.HstudioNG.UI.Functions.Experiments;
using RENRIVAN.HstudioNG.UI.Functions.HomePage;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using RENRIVAN.HstudioNG.UI.Functions.ImageViewer;
using RENRIVAN.HstudioNG.UI.Functions.License;
using RENRIVAN.ImageDatabase;
using RENRIVAN.ImageDatabase.Utility;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;

namespace RENRIVAN.HstudioNG.Main
{
    /// <summary>
    /// The App Suite. Initialize sets up the paths, the application log and the services that need
    /// no UI thread; OnStartup creates the rest, opens the main window with the home page, and
    /// starts the instrument lookup. App is the IApplication that the view models are handed.
    /// </summary>
    public partial class App : Application, IApplication
    {
        /// <summary>
        /// Set once by Initialize and null before then, so any code that reads paths must run after
        /// Initialize.
        /// </summary>
        public static AppPaths Paths { get; private set; }

        public static bool IsDeveloperMode { get; private set; }

        public static string ProgramName => "AppSuite";

        /// <summary>
        /// Writes the exception to the console, which the application log captures.
        /// </summary>
        public static void LogException(Exception e)
        {
            Console.WriteLine("Exception: " + e);
        }

        /// <summary>
        /// Kept from Initialize for OnStartup, which reads StartHstudio from it.
        /// </summary>
        private StartupOptions mStartupOptions;
        private LogCentral mLogCentral;
        private FileLogWriter mAppLog;
        private StoredSettings mSettings;
        private ApplicationRegistry mApplicationRegistry;
        private ProductConfig mProductConfig;
        private LicenseManager mLicenseManager;
        private StoredColorsets mColorsets;
        private DatabaseList mDatabases;
        private ExperimentStore mExperimentStore;
        private AnalysisDataCaches mDataCaches;
        private FrameAnalysisProvider mFrameAnalysisProvider;
        private AnalysisFactory mAnalysisFactory;
        private AnalysisStores mAnalysisStores;
        private ReconstructionFactory mReconstructionFactory;
        private InstrumentManager mInstrumentManager;
        /// <summary>
        /// Created in OnStartup and cancelled in OnExit. OnExit uses ?. because the field is still
        /// null if OnStartup never ran.
        /// </summary>
        private CancellationTokenSource mLookupCancellation;
        private IUIServices mUIServices;
        private HstudioControl mHstudioControl;
        private VMMain mMain;
        private AssayPages mAssayPages;
        private VMAssayHost mAssayHost;

        public void Initialize(StartupOptions startupOptions, string installationRoot)
        {
            mStartupOptions = startupOptions;
            // Comparing with == true makes an unset option count as off.
            IsDeveloperMode = startupOptions.DeveloperMode == true;
            // The data root is the common application data folder, then "Example Instruments",
            // then ProgramName. With that folder at C:\ProgramData the root is
            // C:\ProgramData\Example Instruments\AppSuite.
            Paths = new AppPaths(installationRoot,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Example Instruments", ProgramName));

            mLogCentral = new LogCentral(Paths.AppLogs, Paths.Diagnostics, ProgramName);
            // IApplication.Log hands out this writer, and GetApplicationLogReader opens its
            // FilePath.
            mAppLog = mLogCentral.OpenApplicationLog(true, true);
            Console.WriteLine($"App: {SoftwareInfoString} starting (installation: {installationRoot ?? "none found"}, developer mode: {IsDeveloperMode}).");

            // The image databases run on LocalDB (old compact ones are migrated as they open). The
            // connection factories are set up once, with no limit of their own.
            GlobalSetting.SelectedDatabase = DatabaseEdition.LocalDb;
            SqlSystemConnections.Initialize(0);
            SqlCeSystemConnections.Initialize(0);
            // Runs on the thread pool and is not awaited: startup does not wait for the cleanup,
            // and its exceptions are not observed.
            Task.Run(() => LocalDbCleanupHelper.RemoveOrphanedDatabases());

            // Each file-backed store reads its file while it is constructed. On a read error it
            // logs to the console and carries on with whatever it had read.
            mSettings = new StoredSettings(Paths.SettingsFile);
            mApplicationRegistry = new ApplicationRegistry();
            mProductConfig = new ProductConfig();
            mColorsets = new StoredColorsets(Paths.ColorsetsFile);
            mDatabases = new DatabaseList(Paths.DatabasesFile);
            mDataCaches = new AnalysisDataCaches(Paths.AnalysisCaches);
            // The order matters: the frame analysis provider needs the caches, the factory needs
            // the provider, and the stores need the factory.
            mFrameAnalysisProvider = new FrameAnalysisProvider(mDataCaches);
            mAnalysisFactory = new AnalysisFactory(mFrameAnalysisProvider);
            mAnalysisStores = new AnalysisStores(mAnalysisFactory);
            mReconstructionFactory = new ReconstructionFactory();
            Vessels.Instance.Initialize(Paths.InstallVessel);

            // Handled is left false, so after logging, WPF still treats the exception as
            // unhandled.
            DispatcherUnhandledException += (s, e) => LogException(e.Exception);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // These raise their events on the UI thread's context, which exists from here on.
            mLicenseManager = new LicenseManager(Paths.LicenseFile, mApplicationRegistry, mProductConfig);
            // Initialize receives the previous run's LastStartupTime, so it must run before the
            // next line replaces that value with the current time.
            mLicenseManager.Initialize(mSettings.General.LastStartupTime);
            mSettings.General.LastStartupTime = DateTime.Now;
            mSettings.General.LastStartupVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            mExperimentStore = new ExperimentStore(mDatabases, SynchronizationContext.Current);

            mUIServices = new UIServices(new WindowManager());
            // Registration comes before anything is shown through the window service, including
            // the Hstudio window that may open at the end of this method.
            RegisterWindows(mUIServices.Windows);
            mHstudioControl = new HstudioControl(this, mApplicationRegistry, mUIServices, mDataCaches);

            // Uses the log central from Initialize and the shared reconstruction factory. The
            // emulator settings live under the data folder.
            mInstrumentManager = new InstrumentManager(new InstrumentHardwareLookup(), new InstrumentLogs(mLogCentral), mReconstructionFactory, Paths.EmulatorSettings);
            mLookupCancellation = new CancellationTokenSource();
            // Not awaited: the lookup keeps running while startup goes on, and
            // RunInstrumentLookupAsync logs any exception that ends it.
            _ = RunInstrumentLookupAsync(mLookupCancellation.Token);

            // StartAssayAsync is passed as a delegate, so the main page opens an assay's
            // experiment selection through this App.
            mMain = new VMMain(this, mInstrumentManager, StartAssayAsync, mUIServices);
            mAssayPages = new AssayPages(mUIServices.Windows);
            mAssayHost = new VMAssayHost(this, mInstrumentManager, mUIServices);
            // The Closing handler below checks with short-circuit ||, in this order: Hstudio, then
            // the main page, then each open assay. It stops at the first check that returns true,
            // and that true cancels the close.
            MainWindow = new MainWindow { DataContext = mMain };
            // The pages of the main window and the open assays may hold the exit back, as Hstudio does.
            MainWindow.Closing += (s, args) => args.Cancel = mHstudioControl.OnClose() || mMain.OnViewClosing()
                || mAssayPages.Active.OfType<IOnViewClosing>().Any(a => a.OnViewClosing());
            MainWindow.Show();

            // Like its home page tile, /hstudio opens Hstudio only while it is licensed.
            if (mStartupOptions.StartHstudio == true && mHstudioControl.IsLicensed)
            {
                // The returned task is discarded, so startup does not wait on it.
                _ = mHstudioControl.Show();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Written before CloseAllLogs so that this line can still reach the application log.
            Console.WriteLine("App: Exit.");
            // Stops the background instrument lookup. The ?. covers an exit that happens before
            // OnStartup created the source.
            mLookupCancellation?.Cancel();
            mLogCentral.CloseAllLogs();
            base.OnExit(e);
        }

        /// <summary>
        /// The windows of the view models that are shown through the window service.
        /// </summary>
        private static void RegisterWindows(IWindowService windows)
        {
            // Maps each view model type to the window type the window service creates for it. A
            // view model shown through IWindowService without an entry here has no window.
            // VMAssayHost adds its own pairs at the end.
            windows.RegisterWindow(typeof(VMLicenseManager), typeof(LicenseManagerDialog));
            windows.RegisterWindow(typeof(VMLicenseCredentials), typeof(LicenseCredentialsDialog));
            windows.RegisterWindow(typeof(VMManualLicenseRequest), typeof(ManualLicenseRequestDialog));
            windows.RegisterWindow(typeof(VMLogViewer), typeof(LogViewerWindow));
            windows.RegisterWindow(typeof(VMExperimentSelectionPage), typeof(ExperimentSelectionWindow));
            windows.RegisterWindow(typeof(VMHstudio), typeof(HstudioMain));
            windows.RegisterWindow(typeof(VMDatabaseHandler), typeof(DatabaseHandlerWindow));
            windows.RegisterWindow(typeof(VMCreateDatabase), typeof(CreateDatabaseWindow));
            windows.RegisterWindow(typeof(VMMoveDatabase), typeof(MoveDatabaseWindow));
            windows.RegisterWindow(typeof(VMDatabaseImportExport), typeof(DatabaseImportExportWindow));
            windows.RegisterWindow(typeof(VMDatabaseRepair), typeof(DatabaseRepairView));
            windows.RegisterWindow(typeof(VMFindExperiments), typeof(FindExperimentsDialog));
            windows.RegisterWindow(typeof(VMDataseriesGraphPrintView), typeof(TimeseriesGraphPrintView));
            windows.RegisterWindow(typeof(VMDoseResponseGraphPrintView), typeof(DoseResponseGraphPrintView));
            windows.RegisterWindow(typeof(VMCreateResultView), typeof(CreateResultWindow));
            windows.RegisterWindow(typeof(VMMovieExport), typeof(MovieExportWindow));
            windows.RegisterWindow(typeof(VMImageExportMain.VMExportImagesView), typeof(ExportImagesWindow));
            windows.RegisterWindow(typeof(VMImageExportMain.VMExportMoviesView), typeof(ExportMovieWindow));
            windows.RegisterWindow(typeof(VMIdentifyCellsDebugView), typeof(IdentifyCellsDebugWindow));
            windows.RegisterWindow(typeof(VMTrackingExportView), typeof(TrackingExportView));
            windows.RegisterWindow(typeof(VMMitosisView), typeof(MitosisView));
            windows.RegisterWindow(typeof(VMAddTrackView), typeof(AddTrackView));
            windows.RegisterWindow(typeof(VMAppendTrackView), typeof(AppendTrackView));
            windows.RegisterWindow(typeof(VMAddToTrackView), typeof(AddToTrackView));
            VMAssayHost.RegisterWindows(windows);
        }

        private async Task RunInstrumentLookupAsync(CancellationToken cancel)
        {
            try
            {
                // Any exception, including one from cancellation, ends the lookup and is only
                // logged, so the task that OnStartup discarded does not fault.
                await mInstrumentManager.RunLookupAsync(cancel);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        private ILogReader GetApplicationLogReader()
        {
            // Opens a new reader on each call, on the file that the application log writes.
            return new FileLogReader(mAppLog.FilePath);
        }
    }
}
