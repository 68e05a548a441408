/*
 * Implements the IApplication members on App. Most properties pass on the services that
 * App.xaml.cs creates, and the methods open view models through the window service or the main
 * page. The log viewer, the database handler and the license manager each open only when no window
 * of their view model type exists. Their view model, like a wizard's, is disposed after the
 * awaited Show completes. The experiment delete operations are started and not awaited.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Capture.Reconstruction;
using RENRIVAN.Common.Log;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Functions.CalibrationWizard;
using RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement;
using RENRIVAN.HstudioNG.UI.Functions.ExperimentView;
using RENRIVAN.HstudioNG.UI.Functions.HomePage;
using RENRIVAN.HstudioNG.UI.Functions.License;

namespace RENRIVAN.HstudioNG.Main
{
    /// <summary>
    /// App as the IApplication of the view models: the services it created, and the windows it
    /// opens for them.
    /// </summary>
    public partial class App
    {
        ILogWriter IApplication.Log => mAppLog;
        IAssayPages IApplication.AssayPages => mAssayPages;
        IDatabases IApplication.Databases => mDatabases;
        IExperimentStore IApplication.ExperimentStore => mExperimentStore;
        IAnalysisFactory IApplication.AnalysisFactory => mAnalysisFactory;
        IAnalysisStores IApplication.AnalysisStores => mAnalysisStores;
        IFrameAnalysisProvider IApplication.FrameAnalysisProvider => mFrameAnalysisProvider;
        string IApplication.ProgramName => ProgramName;
        public string SoftwareInfoString => ProgramName + " " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        IApplicationRegistry IApplication.ApplicationRegistry => mApplicationRegistry;
        IProductConfig IApplication.ProductConfig => mProductConfig;
        ILicenseService IApplication.LicenseService => mLicenseManager;
        IStoredSettings IApplication.Settings => mSettings;
        IHstudioControl IApplication.HstudioControl => mHstudioControl;
        IStoredColorsets IApplication.Colorsets => mColorsets;
        IReconstructionFactory IApplication.ReconstructionFactory => mReconstructionFactory;
        bool IApplication.IsDeveloperMode => IsDeveloperMode;

        /// <summary>
        /// Passes straight through to mInstrumentManager, which OnStartup creates, so using it
        /// before OnStartup has run fails on a null field.
        /// </summary>
        bool IApplication.IsBuiltInM4EmulatorEnabled
        {
            get => mInstrumentManager.IsBuiltInM4EmulatorEnabled;
            set => mInstrumentManager.IsBuiltInM4EmulatorEnabled = value;
        }

        Assay IApplication.BeginAssay(AssayType type, IHoloMonitorM4 instrument, Experiment baseExperiment)
        {
            // SynchronizationContext.Current comes from the calling thread, so the Assay gets the
            // UI context only when this is called on the UI thread. GetApplicationLogReader is
            // passed as a delegate, so each call to it opens a new reader.
            return new Assay(type, instrument, mAnalysisStores, mAnalysisFactory, mFrameAnalysisProvider, SoftwareInfoString,
                GetApplicationLogReader, SynchronizationContext.Current, baseExperiment);
        }

        void IApplication.ShowExperiment(Experiment experiment, AnalysisDocument result)
        {
            // Reuses an experiment view that is already among the main page's child views and
            // whose model equals this experiment by ==. In that case the result argument is not
            // used.
            var open = mMain.Page.ChildViews.OfType<VMExperimentView>().FirstOrDefault(v => v.Experiment.Model == experiment);
            mMain.ShowPage(open ?? new VMExperimentView(experiment, this, mUIServices, result));
        }

        void IApplication.DeleteExperimentTimepoints(Experiment experiment, IEnumerable<int> timepoints)
        {
            // The task is discarded: the call returns at once while the interactive delete goes
            // on, and its exceptions are not observed here. Each call wraps the experiment in a
            // new VMExperiment.
            _ = new VMExperimentOperations(new VMExperiment(experiment), mUIServices, null).DeleteTimepointsInteractiveAsync(timepoints);
        }

        void IApplication.DeleteExperimentCapturePositions(Experiment experiment, IEnumerable<int> positionIDs)
        {
            // The same discarded-task pattern as the timepoint delete, applied to capture
            // positions.
            _ = new VMExperimentOperations(new VMExperiment(experiment), mUIServices, null).DeletePositionsInteractiveAsync(positionIDs);
        }

        async Task IApplication.ShowApplicationLogView()
        {
            // Only one log viewer opens: when a window for VMLogViewer already exists, the call
            // returns without creating another.
            if (!mUIServices.Windows.HasWindow(typeof(VMLogViewer), true))
            {
                // The using block disposes the view model only after the awaited Show completes.
                using (var vm = new VMLogViewer(GetApplicationLogReader()))
                {
                    await mUIServices.Windows.Show(vm);
                }
            }
        }

        async Task IApplication.ShowDatabaseHandler()
        {
            // The same single-window check and dispose-after-show as the log viewer.
            if (!mUIServices.Windows.HasWindow(typeof(VMDatabaseHandler), true))
            {
                using (var vm = new VMDatabaseHandler(mDatabases, mUIServices))
                {
                    await mUIServices.Windows.Show(vm);
                }
            }
        }

        async Task IApplication.ShowLicenseManager()
        {
            // The same single-window check and dispose-after-show as the log viewer.
            if (!mUIServices.Windows.HasWindow(typeof(VMLicenseManager), true))
            {
                using (var vm = new VMLicenseManager(mLicenseManager, mApplicationRegistry, mUIServices))
                {
                    await mUIServices.Windows.Show(vm);
                }
            }
        }

        Task IApplication.ShowCalibrationWizardAsync(IHoloMonitorM4 instrument)
        {
            // Each call builds a new wizard view model, and ShowWizardAsync disposes it.
            return ShowWizardAsync(new VMCalibrationWizard(instrument, mUIServices));
        }

        Task IApplication.ShowLaserCalibrationWizard(IHoloMonitorM4 instrument)
        {
            return ShowWizardAsync(new VMLaserCalibrationWizard(instrument, mUIServices));
        }

        Task IApplication.ShowObjectiveCleaningWizard(IHoloMonitorM4 instrument)
        {
            return ShowWizardAsync(new VMObjectiveCleaningWizard(instrument, mUIServices));
        }

        /// <summary>
        /// Asks for the revision of the instrument's vessel holder, kept in its settings.
        /// </summary>
        Task IApplication.ShowSelectHolderRevisionAsync(IHoloMonitorM4 instrument)
        {
            // Settings are kept per instrument serial number, so the revision chosen here applies
            // only to this instrument.
            var settings = mSettings.PerInstrument(instrument);
            // The validator returns null to accept and a message to reject. "3" passes, while "0",
            // "-1" or "abc" get "Enter a revision number.". The current revision is the initial
            // text.
            string answer = mUIServices.InputDialogs.Show("Vessel holder", "Revision of the vessel holder:", settings.HolderRevision.ToString(),
                text => int.TryParse(text, out int revision) && revision > 0 ? null : "Enter a revision number.");
            // An answer that does not parse as an int leaves the stored revision unchanged.
            // StoredSettings writes the file when the instrument settings raise PropertyChanged.
            if (int.TryParse(answer, out int selected))
            {
                settings.HolderRevision = selected;
            }
            // The dialog call is synchronous, so the interface's Task is returned already
            // completed.
            return Task.CompletedTask;
        }

        private async Task ShowWizardAsync(object wizard)
        {
            // Disposes only after the awaited Show completes, and only when the wizard implements
            // IDisposable.
            await mUIServices.Windows.Show(wizard);
            (wizard as System.IDisposable)?.Dispose();
        }

        void IApplication.ExitApplication()
        {
            // Close runs the Closing handler set in OnStartup, and that handler can cancel the
            // close and so the exit.
            MainWindow.Close();
        }

        /// <summary>
        /// Opens the experiment selection of a home page tile's assay.
        /// </summary>
        private async Task StartAssayAsync(AssayType type)
        {
            // Passed to VMMain as a delegate in OnStartup. The selection page works through the
            // one shared VMAssayHost and is disposed after Show completes.
            var vm = new VMExperimentSelectionPage(mAssayHost, type, mExperimentStore, mUIServices);
            await mUIServices.Windows.Show(vm);
            vm.Dispose();
        }
    }
}
