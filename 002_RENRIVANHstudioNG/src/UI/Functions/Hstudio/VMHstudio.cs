/*
 * Coordinates the application's main window. It builds one workspace shared by all six main views
 * it creates, plus a segmentation store handed to the tracking, morphology and wound-healing
 * views, and tracks which view is selected. Changing the selection flags the new view as selected
 * and the old one as not, which drives each view's activation hooks. Before the workspace changes
 * database it calls back into this class. The callback asks the user to drop pending image-export
 * frames and to close open analyses, and it vetoes the change if either is refused.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    // ViewModel representing the main Hstudio window
    /// <seealso cref="RENRIVAN.UIBase.VMViewPage" />
    /// <seealso cref="System.IDisposable" />
    public class VMHstudio : VMViewPage, IDisposable
    {
        /// <summary>
        /// Tags each main view with its function; None is assigned to no view created here.
        /// </summary>
        public enum MainTab
        {
            None,
            ViewImages,
            IdentifyCells,
            Tracking,
            Morphology,
            WoundHealing,
            ImageExport
        }

        // Services Layer Proxy Interface
        IApplication mAppService;
        IUIServices mUIServices;
        IDatabases mDatabaseService;

        // Core ViewModels
        VMRegularWorkspace mWorkspace;
        VMViewImagesMain mViewImagesView;
        VMIdentifyMain mIdentifyCellsView;
        VMAnalyzeMain mDataAnalysisView;
        VMImageExportMain mImageExportView;
        VMTrackMain mTrackingView;

        // Global Data
        SegmentationStore mSegmentationStore;

        // Current View
        VMHstudioMainView mSelectedMainView;

        /// <summary>
        /// Read once from the application service at construction and passed on to the workspace.
        /// </summary>
        public bool IsDeveloperMode { get; }
        public ObservableCollection<VMHstudioMainView> MainViews { get; set; }
        public VMHstudioMainView SelectedMainView
        {
            get { return mSelectedMainView; }
            set
            {
                // The new view is marked selected before the old one is cleared, so its activation
                // hook runs before the old view's deactivation hook. Assigning null only deselects
                // the old view, and assigning the current view does nothing.
                if (mSelectedMainView != value)
                {
                    var oldView = mSelectedMainView;
                    mSelectedMainView = value;
                    if (mSelectedMainView != null) mSelectedMainView.IsViewSelected = true;
                    if (oldView != null) oldView.IsViewSelected = false;
                    NotifyPropertyChanged(nameof(SelectedMainView));
                }
            }
        }



        /// <summary>
        /// Initializes a new instance of the <see cref="VMHstudio"/> class.
        /// </summary>
        /// <param name="appService">The application service.</param>
        /// <param name="uiServices">The ui services.</param>
        /// <param name="dataCaches">The data caches.</param>
        public VMHstudio(IApplication appService, IUIServices uiServices, AnalysisDataCaches dataCaches)
        {
            mAppService = appService;
            mUIServices = uiServices;

            mDatabaseService = mAppService.Databases;
            IsDeveloperMode = appService.IsDeveloperMode;

            // The same workspace instance is given to every main view, so a project, group or
            // frame selected through one view is what all the others see.
            mWorkspace = new VMRegularWorkspace(mDatabaseService, mUIServices) { IsDeveloperMode = IsDeveloperMode };
            // Subscribes the interactive check below, which returns false when the user declines
            // and true once pending state has been cleared.
            mWorkspace.ConfirmChangeDatabase += PrepareChangeSystemDatabaseInteractive;

            mSegmentationStore = new SegmentationStore(dataCaches);
            CreateMainViews();
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            mSegmentationStore.Dispose();
            mWorkspace.Dispose();
        }

        public Task ShowExperimentAsync(Experiment experiment)
        {
            // Every view holds the same workspace, so the selected view only serves as a route to
            // the shared one.
            return SelectedMainView.Workspace.SelectExperimentAsync(experiment);
        }

        public void ShowCellIdentifyForFrame(VMFrame frame, VMCell cell = null)
        {
            if (frame != null)
            {
                // The view is switched first; then the frame is located by GUID in the shared
                // workspace and the given cell, which may be null, is passed on for highlighting.
                SelectedMainView = mIdentifyCellsView;
                mIdentifyCellsView.Workspace.SelectFrameByFrameGUID(frame.GUID);
                mIdentifyCellsView.HighlightCellByPosition(cell);
            }
        }


        /// <summary>
        /// Check if the view can be closed
        /// </summary>
        /// <returns>Task or status</returns>
        protected override bool OnViewClosingInternal()
        {
            // Asks the main views in list order and stops at the first that returns true; later
            // views are not consulted.
            foreach (var mainView in MainViews)
            {
                if (mainView.OnViewClosing()) return true;
            }

            return false;
        }

        // ***************************************************************
        // Initialization Routines
        // ***************************************************************

        void CreateMainViews()
        {
            // Construction order differs from display order: MainViews lists identify, tracking,
            // morphology, wound healing, view images and image export, in that order. The
            // wound-healing view is held only by this collection.
            MainViews = new ObservableCollection<VMHstudioMainView>();

            // view frames / annotate tracks
            mViewImagesView = new VMViewImagesMain(this, mAppService.ReconstructionFactory.NewReconstructor(), mWorkspace, mUIServices)
            {
                Function = MainTab.ViewImages,
                ViewTitle = "View Images",
                ViewIcon = "/Resources/Images/Hstudio/viewer_blue.png"
            };

            // Image Export View
            mImageExportView = new VMImageExportMain(this, mWorkspace, mUIServices)
            {
                Function = MainTab.ImageExport,
                ViewTitle = "Export Images",
                ViewIcon = "/Resources/Images/Hstudio/image_export_blue.png"
            };

            // Identify Cells View
            mIdentifyCellsView = new VMIdentifyMain(this, mWorkspace, mUIServices)
            {
                Function = MainTab.IdentifyCells,
                ViewTitle = "Identify Cells",
                ViewIcon = "/Resources/Images/Hstudio/identifycells.png"
            };

            // Tracking View
            mTrackingView = new VMTrackMain(this, mSegmentationStore, mWorkspace, mUIServices)
            {
                Function = MainTab.Tracking,
                ViewTitle = "Single Cell Tracking",
                ViewIcon = "/Resources/Images/assay_celltracking_small.png",
                ViewIsAssay = true
            };

            // Cell Data Analysis View
            mDataAnalysisView = new VMAnalyzeMain(this, mSegmentationStore, mWorkspace, mUIServices)
            {
                Function = MainTab.Morphology,
                ViewTitle = "Cell Morphology",
                ViewIcon = "/Resources/Images/assay_cellmorphology_small.png",
                ViewIsAssay = true
            };

            // Wound Healing View
            var woundHealingView = new VMWoundHealingMain(
                this,
                mAppService.FrameAnalysisProvider,
                mSegmentationStore,
                mWorkspace,
                mUIServices)
            {
                Function = MainTab.WoundHealing,
                ViewTitle = "Wound Healing",
                ViewIcon = "/Resources/Images/assay_woundhealing_small.png",
                ViewIsAssay = true
            };

            MainViews.Add(mIdentifyCellsView);
            MainViews.Add(mTrackingView);
            MainViews.Add(mDataAnalysisView);
            MainViews.Add(woundHealingView);
            MainViews.Add(mViewImagesView);
            MainViews.Add(mImageExportView);

            // Starts on the identify-cells view; going through the property marks it as selected.
            SelectedMainView = mIdentifyCellsView;
        }

        // ***************************************************************
        // Application Events
        // ***************************************************************

        private bool PrepareChangeSystemDatabaseInteractive()
        {
            // Remembered so that every exit path, whether vetoed or accepted, restores the view
            // the user was on.
            var savedMainView = SelectedMainView;

            // image export
            if(mImageExportView.AddedFrames.Count > 0)
            {
                // Brings the window forward and shows the export view so the affected frames are
                // visible while the question is asked; No is the default answer.
                ActivateView();
                SelectedMainView = mImageExportView;
                if (mUIServices.MessageBoxes.Show(
                    "Frames added",
                    "The frames added for image export will be removed when changing database. OK to continue?",
                    null,
                    MessageIcon.Question,
                    MessageOptions.YesNo,
                    MessageResult.No) == MessageResult.No)
                {
                    SelectedMainView = savedMainView;
                    return false;
                }
                // Added frames are dropped only after the user agrees.
                mImageExportView.AddedFrames.Clear();
            }

            // Data Analysis.
            foreach (var dataAnalysisMain in MainViews.Where(v => v is VMDataAnalysisMain).Cast<VMDataAnalysisMain>())
            {
                // ToList takes a snapshot, so the loop is not disturbed if closing an analysis
                // changes the Analyses collection. The first analysis that refuses to close vetoes
                // the database change.
                foreach (var dataAnalysis in dataAnalysisMain.Analyses.ToList())
                {
                    if (!dataAnalysis.CloseAnalysisInteractive())
                    {
                        SelectedMainView = savedMainView;
                        return false;
                    }
                }
            }

            // Clears the frame selection so nothing from the old database stays selected once the
            // change goes ahead.
            mWorkspace.SelectedFrame = null;
            SelectedMainView = savedMainView;
            return true;
        }
    }
}
