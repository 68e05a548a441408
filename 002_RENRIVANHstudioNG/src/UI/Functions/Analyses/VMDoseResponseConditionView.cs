/*
 * View model for one condition's dose-response page, combining three timeseries graphs, a data
 * grid and a dose-response graph. The constructor stores the condition, sets the title from it,
 * builds the timeline and points the current index at its last timepoint. Update must run before
 * any graph method, because it stores the dataseries, rebuilds the timeline, creates new graph
 * objects, fills them and plots the dose-response values. After that, changing
 * CurrentTimepointIndex or ShowPercentageControl re-plots the dose-response graph for the selected
 * timepoint. The two enlarge commands open a print window holding the chosen graph.
 */
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using RENRIVAN.UIBase;
using System.Windows.Media;
using RENRIVAN.UIBase.Metro;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    public class VMDoseResponseConditionView : VMViewPage
    {
        #region // ****** properties *************************************************
        public DoseResponseDataseries DoseResponseDataseries { get; set; }

        VMDataseriesGraph mCountGraph;
        public VMDataseriesGraph CountGraph
        {
            get { return mCountGraph; }
            set { SetProperty(ref mCountGraph, value, "CountGraph"); }
        }

        VMDataseriesGraph mConfGraph;
        public VMDataseriesGraph ConfGraph
        {
            get { return mConfGraph; }
            set { SetProperty(ref mConfGraph, value, "ConfGraph"); }
        }

        VMDataseriesGraph mVolumeGraph;
        public VMDataseriesGraph VolumeGraph
        {
            get { return mVolumeGraph; }
            set { SetProperty(ref mVolumeGraph, value, "VolumeGraph"); }
        }

        public IUIServices UIServices { get; set; }

        public VMDataseriesGrid TimeseriesGrid { get; set; }

        VMDoseResponseGraph mDoseResponseGraph;
        public VMDoseResponseGraph DoseResponseGraph
        {
            get { return mDoseResponseGraph; }
            set { SetProperty(ref mDoseResponseGraph, value, "DoseResponseGraph"); }
        }

        /// <summary>
        /// Returns a fresh collection on every read, holding each timepoint's Index as a double;
        /// indices 0, 3 and 5 give {0, 3, 5}.
        /// </summary>
        public DoubleCollection TimepointIndices
        {
            get
            {
                return new DoubleCollection(Timepoints.Select(t => (double)t.Index));
            }
        }

        /// <summary>
        /// Takes the last entry's Index, so it is the largest only if the timeline is in ascending
        /// order; returns 0 for an empty timeline.
        /// </summary>
        public int MaxTimepointIndex
        {
            get
            {
                if (Timepoints.Count <= 0)
                    return 0;
                return Timepoints.Last().Index;
            }
        }

        /// <summary>
        /// Takes the first entry's Index, which is the smallest only for an ascending timeline;
        /// returns 0 when the timeline is empty.
        /// </summary>
        public int MinTimepointIndex
        {
            get
            {
                if (Timepoints.Count <= 0)
                    return 0;
                return Timepoints.First().Index;
            }
        }

        #pragma warning disable 1591

        #region // ***** Timepoints + indices *****

        ObservableCollection<VMTimepoint> mTimepoints;
        public ObservableCollection<VMTimepoint> Timepoints
        {
            get { return mTimepoints; }
            // The properties raised below are all computed from the timeline, so bindings to them
            // must be refreshed whenever it is replaced.
            set
            {
                SetProperty(ref mTimepoints, value, "Timepoints");
                NotifyPropertyChanged("FirstTime");
                NotifyPropertyChanged("LastTime");
                NotifyPropertyChanged("CurrentTimepoint");
                NotifyPropertyChanged("CurrentTime");
                NotifyPropertyChanged("TimepointIndices");
                NotifyPropertyChanged("MaxTimepointIndex");
                NotifyPropertyChanged("MinTimepointIndex");
            }
        }

        public VMDoseResponseAnalysisView AnalysisView { get; set; }

        public VMTimepoint CurrentTimepoint
        {
            get
            {
                // Matches on each timepoint's Index, not its position in the list; on duplicate
                // indices the first match wins, and null means no timepoint carries the current
                // index.
                IEnumerable<VMTimepoint> timepointsWithIndex = Timepoints.Where(t => t.Index == CurrentTimepointIndex);
                if (timepointsWithIndex.Count() <= 0)
                    return null;
                else
                    return timepointsWithIndex.First();
            }
        }

        public string CurrentTime
        {
            get
            {
                if (CurrentTimepoint == null)
                    return "";

                return CurrentTimepoint.PassedTimeString;
            }
        }

        public string FirstTime { get { return Timepoints.First().PassedTimeString; } }
        public string LastTime { get { return Timepoints.Last().PassedTimeString; } }


        int mCurrentTimepointIndex = 0;
        /// <summary>
        /// The index is only kept when it differs from the stored one; a real change re-plots the
        /// dose-response graph, which requires Update to have run first.
        /// </summary>
        public int CurrentTimepointIndex
        {
            get { return mCurrentTimepointIndex; }
            set
            {
                if (SetProperty(ref mCurrentTimepointIndex, value, "CurrentTimepointIndex"))
                {
                    UpdateDoseResponseGraph();

                    NotifyPropertyChanged("CurrentTime");
                    NotifyPropertyChanged("CurrentTimepoint");

                }
            }
        }
        #endregion

        public Condition Condition { get; set; }

        bool mShowPercentageControl;
        public bool ShowPercentageControl
        {
            get
            {
                return mShowPercentageControl;
            }
            set
            {
                // Only a real change re-plots the graph, so the new flag reaches
                // DoseResponseGraph.
                if (SetProperty(ref mShowPercentageControl, value, "ShowPercentageControl"))
                    UpdateDoseResponseGraph();
            }
        }
        #pragma warning restore

        public ICommand PrintDataseriesGraphViewCommand
        {
            get
            {
                // A new always-enabled command is built on every read; the parameter is cast with
                // as, so a non-graph parameter reaches the handler as null.
                return new RelayCommand(p => 
                    { HandleEnlargeDataseriesGraphButtonClicked(p as VMDataseriesGraph); },
                    p => { return true; }, "", Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.ArrowExpand), "Enlarge graph");
            }
        }

        public ICommand PrintDoseResponseGraphViewCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    HandleEnlargeDoseResponseGraphButtonClicked(p as VMDoseResponseGraph);
                },
                    p => { return true; }, 
                    "", 
                    Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.ArrowExpand), 
                    "Enlarge graph");
            }
        }

        #endregion

        #region // ****** constructors ******************************************************
        /// <summary>
        /// Expects the analysis timeline to have at least one entry, since the current index is
        /// taken from its last element.
        /// </summary>
        public VMDoseResponseConditionView(DoseResponseDataseries doseResponseDataseries, VMDoseResponseAnalysisView analysisView, 
            IUIServices uiServices) : base()
        {
            TimeseriesGrid = new VMDataseriesGrid(analysisView);
            UIServices = uiServices;
            Condition = doseResponseDataseries.Condition.Model;
            AnalysisView = analysisView;
            ViewTitle = Condition.Title;

            Timepoints = DoseResponseHelper.GetTimeline(AnalysisView.Model.AnalysisTimeline);
            // Writes the field rather than the property so no graph update fires; the graphs do
            // not exist until Update creates them. With indices 0, 1 and 2 the current index
            // starts at 2.
            mCurrentTimepointIndex = Timepoints.Last().Index;
        }
        #endregion

        #region // ****** public methods ******************************************************
        public void Update(DoseResponseDataseries doseResponseDataseries)
        {
            // The current index survives the new timeline; if no timepoint in it has that index,
            // CurrentTimepoint is null and the dose-response graph gets no data.
            DoseResponseDataseries = doseResponseDataseries;

            Timepoints = DoseResponseHelper.GetTimeline(AnalysisView.Model.AnalysisTimeline);
            // New graph objects replace the old ones, so views bound to these properties are
            // notified and pick up the fresh instances.
            CreateGraphs();
            UpdateTimeseriesGraphs();
            UpdateDoseResponseGraph();
        }

        public void CreateDoseResponseGraph()
        {
            DoseResponseGraph = new VMDoseResponseGraph()  { IsVisible = true, Title = Condition.Title, Unit = " cells/cm²" };
            // Builds the axis title from the condition's unit; a unit of "µM" gives "Dose [µM]".
            DoseResponseGraph.XAxisTitle = "Dose [" + Condition.Unit + "]";
        }

        public void CreateTimeseriesGraphs()
        {
            CountGraph = new VMTimeseriesGraph() { IsVisible = true, Title = "Cell count [#/cm²]", Unit = " cells/cm²"};
            ConfGraph = new VMTimeseriesGraph() { IsVisible = true, Title = "Confluence [%]", Unit = " %" };
            VolumeGraph = new VMTimeseriesGraph() { IsVisible = true, Title = "Mean volume [µm³]", Unit = " µm³"};
        }

        public void UpdateTimeseriesGraphs()
        {
            // Clearing first stops repeated Update calls from stacking series on top of earlier
            // ones.
            CountGraph.Clear();
            ConfGraph.Clear();
            VolumeGraph.Clear();
            TimeseriesGrid.Clear();

            List<VMDataseries> countDataseriesList = DoseResponseDataseries.CountDataseriesList;
            List<VMDataseries> confDataseriesList = DoseResponseDataseries.ConfluenceDataseriesList;
            List<VMDataseries> volumeDataseriesList = DoseResponseDataseries.VolumeDataseriesList;

            // The loop length comes from the count list, and the confluence and volume lists are
            // read at the same positions, so all three are expected to be parallel and at least as
            // long.
            for (int index = 0; index < countDataseriesList.Count; index++)
            {
                CountGraph.AddDataseries(countDataseriesList[index]);
                ConfGraph.AddDataseries(confDataseriesList[index]);
                VolumeGraph.AddDataseries(volumeDataseriesList[index]);


                // Each grid entry groups the count, confluence and volume series of one position,
                // in that order.
                List<VMDataseries> dataseriesGroup = new List<VMDataseries>();
                dataseriesGroup.Add(countDataseriesList[index]);
                dataseriesGroup.Add(confDataseriesList[index]);
                dataseriesGroup.Add(volumeDataseriesList[index]);
                TimeseriesGrid.AddDataseriesGroup(dataseriesGroup);
            }
        }

        public void UpdateDoseResponseGraph()
        {
            // The flag is set before the data so the new series is drawn with the current
            // percentage setting.
            DoseResponseGraph.ShowPercentageControl = ShowPercentageControl;
            // Passes null when no timepoint is selected or the dictionary has no entry for its
            // model, which leaves the graph without data for that time.
            DoseResponseGraph.UpdateDataseries(CurrentTimepoint != null && DoseResponseDataseries.DoseResponseDataseriesDictionary.ContainsKey(CurrentTimepoint.Model) ? 
                DoseResponseDataseries.DoseResponseDataseriesDictionary[CurrentTimepoint.Model] : null);
            // Axes are set up after the data update and from the whole dataseries, not only the
            // selected timepoint.
            DoseResponseHelper.SetupDoseResponseGraphAxes(DoseResponseGraph, DoseResponseDataseries);
        }
        #endregion

        #region // ****** private methods ******************************************************
        void CreateGraphs()
        {
            CreateDoseResponseGraph();
            CreateTimeseriesGraphs();
        }
        #endregion

        #region // ****** event handlers **************************************************
        async void HandleEnlargeDataseriesGraphButtonClicked(VMDataseriesGraph graph)
        {
            // The print view model is disposed only after the awaited Show call completes, so it
            // stays alive while its window is in use.
            using (VMDataseriesGraphPrintView vm = new VMDataseriesGraphPrintView(graph, AnalysisView, UIServices))
            {
                await UIServices.Windows.Show(vm);
            }
        }

        async void HandleEnlargeDoseResponseGraphButtonClicked(VMDoseResponseGraph graph)
        {
            // The window receives the timepoint selected at the moment of the click, not one that
            // follows later changes to the index.
            using (VMDoseResponseGraphPrintView vm = new VMDoseResponseGraphPrintView(graph, CurrentTimepoint, UIServices))
            {
                await UIServices.Windows.Show(vm);
            }
        }
        #endregion
    }
}
