using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
    /// <summary>
    /// The view of one experiment: overview, settings, image viewer and results. The experiment's
    /// storage stays open while the view is open; the experiment and its result list are loaded in
    /// the background when the view is created.
    /// </summary>
    public class VMExperimentView : VMViewPage, IDisposable
    {
        private readonly IApplication mApplication;
        private readonly IUIServices mUIServices;
        private int mStorageHandle = -1;
        private AnalysisDocument mResultToShow;

        public VMExperiment Experiment { get; }

        public VMAnalysisList AnalysesList { get; }

        public VMExperimentViewOverview Overview { get; }
        public VMExperimentViewSettings Settings { get; }
        public VMImageViewerHost ImageViewer { get; }
        public VMExperimentViewResults Results { get; }

        List<VMFramePosition> mFramePositions = new List<VMFramePosition>();
        public List<VMFramePosition> FramePositions { get => mFramePositions; private set => SetProperty(ref mFramePositions, value); }

        bool mIsLoading;
        public bool IsLoading { get => mIsLoading; private set => SetProperty(ref mIsLoading, value); }

        public VMExperimentView(Experiment experiment, IApplication application, IUIServices uiServices, AnalysisDocument result = null)
        {
            mApplication = application;
            mUIServices = uiServices;
            mResultToShow = result;
            Experiment = new VMExperiment(experiment);
            ViewTitle = experiment.Title;

            var analyses = new VMExperimentAnalyses(application.AnalysisStores, application.AnalysisFactory, application.ApplicationRegistry, uiServices, this);
            AnalysesList = analyses.AnalysesForExperiment(experiment);

            Overview = new VMExperimentViewOverview { ExperimentView = this, Experiment = Experiment, ViewTitle = "Overview" };
            Settings = new VMExperimentViewSettings(this, uiServices) { ViewTitle = "Settings" };
            ImageViewer = new VMImageViewerHost(this, Experiment, application.Colorsets, uiServices) { ViewTitle = "Images" };
            Results = new VMExperimentViewResults(this, analyses, uiServices, application.HstudioControl) { ViewTitle = "Results" };
            AddChildViews(new VMViewPage[] { Overview, Settings, ImageViewer, Results });
            Page.SelectFirstChild();

            LoadAsync();
        }

        public void Dispose()
        {
            Results.Dispose();
            ImageViewer.Dispose();
            AnalysesList.Dispose();
            Experiment.Dispose();
            Experiment.Model.Storage.Close(mStorageHandle);
            mStorageHandle = -1;
        }

        /// <summary>
        /// Opens the storage, reads the experiment and its frames, then the list of results. A
        /// result passed to the constructor is shown once the list has it.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                IsLoading = true;
                await Task.Run(() =>
                {
                    mStorageHandle = Experiment.Model.Storage.Open();
                    Experiment.Model.Storage.Load();
                });
                Experiment.LoadFromModel();
                Settings.Experiment.LoadFromModel();
                FramePositions = Experiment.Model.Data.Positions.Select(p => new VMFramePosition(p)).ToList();
                await AnalysesList.LoadAnalysesListAsync();
                if (mResultToShow != null)
                {
                    SelectAnalysis(mResultToShow);
                }
            }
            catch (Exception e)
            {
                App.LogException(e);
                mUIServices.MessageBoxes.Show("Open experiment", "The experiment could not be loaded.", e.Message, MessageIcon.Error, this);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Shows the page of the given result.
        /// </summary>
        public void SelectAnalysis(AnalysisDocument document)
        {
            Results.ActivateView();
            Results.SelectAnalysis(document);
        }

        /// <summary>
        /// The application closes the experiment while the timepoints are deleted and opens it
        /// again afterwards.
        /// </summary>
        public void DeleteTimepoints(List<int> timepoints)
        {
            mApplication.DeleteExperimentTimepoints(Experiment.Model, timepoints);
        }

        public void DeleteCapturePositions(List<int> positionIDs)
        {
            mApplication.DeleteExperimentCapturePositions(Experiment.Model, positionIDs);
        }

        /// <summary>
        /// After saved settings the experiment is shown anew.
        /// </summary>
        public void HandleExperimentChanged()
        {
            Experiment.LoadFromModel();
            ViewTitle = Experiment.Title;
            FramePositions = Experiment.Model.Data.Positions.Select(p => new VMFramePosition(p)).ToList();
            ImageViewer.ResetView();
        }
    }
}
