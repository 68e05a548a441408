/*
 * Holds at most one VMHstudio. The first Show call creates it and starts its window, and later
 * calls reuse it until that window's Show task completes. At that point the view model is disposed
 * and the reference cleared, so the next call starts afresh. Each Show variant selects a main tab
 * and can load an experiment. The license flags read the registry on every get.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.Main
{
    /// <summary>
    /// Opens the one Hstudio window (HstudioMain with VMHstudio) on the tab asked for, and tells
    /// whether Hstudio and its in-depth analyses are licensed.
    /// </summary>
    internal sealed class HstudioControl : NotifyPropertyBase, IHstudioControl
    {
        private readonly IApplication mApplication;
        private readonly IApplicationRegistry mRegistry;
        private readonly IUIServices mUIServices;
        private readonly AnalysisDataCaches mDataCaches;
        /// <summary>
        /// Non-null only while the Hstudio window is shown: ShowTab sets it and ShowWindowAsync
        /// clears it.
        /// </summary>
        private VMHstudio mHstudio;

        public bool IsLicensed => mRegistry.Hstudio.LicenseStatus == AppLicenceStatus.Licensed;
        public bool IsTrackingLicensed => mRegistry.HstudioTracking.LicenseStatus == AppLicenceStatus.Licensed;
        public bool IsMorphologyLicensed => mRegistry.HstudioMorphology.LicenseStatus == AppLicenceStatus.Licensed;
        public bool IsWoundHealingLicensed => mRegistry.HstudioWoundHealing.LicenseStatus == AppLicenceStatus.Licensed;

        public HstudioControl(IApplication application, IApplicationRegistry registry, IUIServices uiServices, AnalysisDataCaches dataCaches)
        {
            mApplication = application;
            mRegistry = registry;
            mUIServices = uiServices;
            mDataCaches = dataCaches;

            // Whichever of the four entries changes, all properties are reported as changed, so
            // bindings to any of the flags refresh.
            PropertyChangedEventHandler licenceChanged = (s, e) => NotifyAllPropertiesChanged();
            mRegistry.Hstudio.PropertyChanged += licenceChanged;
            mRegistry.HstudioTracking.PropertyChanged += licenceChanged;
            mRegistry.HstudioMorphology.PropertyChanged += licenceChanged;
            mRegistry.HstudioWoundHealing.PropertyChanged += licenceChanged;
        }

        public Task Show(Experiment experiment = null) => ShowTab(VMHstudio.MainTab.None, experiment);
        public Task ShowTracking(Experiment experiment = null) => ShowTab(VMHstudio.MainTab.Tracking, experiment);
        public Task ShowMorphology(Experiment experiment = null) => ShowTab(VMHstudio.MainTab.Morphology, experiment);
        public Task ShowWoundHealing(Experiment experiment = null) => ShowTab(VMHstudio.MainTab.WoundHealing, experiment);

        /// <summary>
        /// Asks an open Hstudio window whether it may close; true cancels the close.
        /// </summary>
        public bool OnClose()
        {
            // Returns false when no window is open, so the app's Closing handler moves on to its
            // next check.
            return mHstudio != null && mHstudio.OnViewClosing();
        }

        private async Task ShowTab(VMHstudio.MainTab tab, Experiment experiment)
        {
            if (mHstudio == null)
            {
                mHstudio = new VMHstudio(mApplication, mUIServices, mDataCaches);
                // Discarded rather than awaited, so the tab and experiment selection below reach
                // the new view model at once.
                _ = ShowWindowAsync(mHstudio);
            }
            else
            {
                mUIServices.Windows.HasWindow(mHstudio, true);
            }

            if (tab != VMHstudio.MainTab.None)
            {
                // First throws InvalidOperationException when MainViews has no view with this
                // Function.
                mHstudio.SelectedMainView = mHstudio.MainViews.First(v => v.Function == tab);
            }
            if (experiment != null)
            {
                // The returned task completes once the experiment is shown, not when the window
                // closes.
                await mHstudio.ShowExperimentAsync(experiment);
            }
        }

        private async Task ShowWindowAsync(VMHstudio hstudio)
        {
            await mUIServices.Windows.Show(hstudio);
            // Disposed and cleared only after the window's Show completes, so a ShowTab call while
            // the window is open reuses it.
            hstudio.Dispose();
            mHstudio = null;
        }
    }
}
