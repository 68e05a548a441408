/*
 * Wraps one experiment for the results list with its analyses, the analyses that pass the current
 * type filter, and whether its database is among the shown ones. The constructor fetches the
 * experiment's analysis list and reapplies the stored type filter whenever that list changes, so
 * FilteredAnalyses follows additions and removals. Its commands hand the experiment to the page or
 * to the tracking, wound healing and morphology tools.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.ResultsPage
{
    /// <summary>
    /// An experiment in the results list with its results. FilterAnalysisTypes narrows the shown
    /// results; FilterDatabaseNames tells whether its database is among the chosen ones.
    /// </summary>
    public class VMResultsPageExperiment : VMExperiment
    {
        private readonly VMResultsListPage mPage;
        private readonly IHstudioControl mHstudio;
        /// <summary>
        /// The last type filter as its own list, or null for none. The collection-changed handler
        /// reapplies it.
        /// </summary>
        private IEnumerable<AnalysisType> mTypesFilter;

        public VMAnalysisList AnalysisDocuments { get; }

        /// <summary>
        /// The results that pass the result type filter.
        /// </summary>
        public ObservableCollection<VMAnalysisDocument> FilteredAnalyses { get; } = new ObservableCollection<VMAnalysisDocument>();

        bool mIsChecked;
        public bool IsChecked { get => mIsChecked; set => SetProperty(ref mIsChecked, value); }

        bool mIsInShownDatabase = true;
        public bool IsInShownDatabase { get => mIsInShownDatabase; private set => SetProperty(ref mIsInShownDatabase, value); }

        public string DatabaseName => Model.Storage.Database?.Name;

        /// <summary>
        /// Each read of a command property builds a new RelayCommand.
        /// </summary>
        public ICommand OpenCommand => new RelayCommand(p => mPage.OpenExperiment(this));

        /// <summary>
        /// CanExecute checks the license flag, so each tool command is enabled only while that tool
        /// is licensed.
        /// </summary>
        public ICommand StartTrackingCommand => new RelayCommand(async p => await mHstudio.ShowTracking(Model), p => mHstudio.IsTrackingLicensed);
        public ICommand StartWoundHealingCommand => new RelayCommand(async p => await mHstudio.ShowWoundHealing(Model), p => mHstudio.IsWoundHealingLicensed);
        public ICommand StartMorphologyCommand => new RelayCommand(async p => await mHstudio.ShowMorphology(Model), p => mHstudio.IsMorphologyLicensed);

        public VMResultsPageExperiment(Experiment experiment, VMResultsListPage page, IVMExperimentAnalyses analyses, IHstudioControl hstudio, IUIServices uiServices)
            : base(experiment)
        {
            mPage = page;
            mHstudio = hstudio;
            AnalysisDocuments = analyses.AnalysesForExperiment(experiment);
            ((System.Collections.Specialized.INotifyCollectionChanged)AnalysisDocuments.Analyses).CollectionChanged += (s, e) => FilterAnalysisTypes(mTypesFilter);
            // Starts unfiltered, so every analysis is shown.
            FilterAnalysisTypes(null);
        }

        /// <summary>
        /// Null shows every result.
        /// </summary>
        public void FilterAnalysisTypes(IEnumerable<AnalysisType> types)
        {
            // Copying with ToList means that a lazy or later-changed caller sequence cannot alter
            // what the handler reapplies.
            mTypesFilter = types?.ToList();
            FilteredAnalyses.Clear();
            // Rebuilds the list from scratch, newest first. For example, analyses of a listed type
            // created at times 1 and 2 show as 2, then 1, and analyses of any other type are
            // dropped.
            foreach (var analysis in AnalysisDocuments.Analyses.Where(a => mTypesFilter == null || mTypesFilter.Contains(a.AnalysisType)).OrderByDescending(a => a.CreateTime))
            {
                FilteredAnalyses.Add(analysis);
            }
        }

        /// <summary>
        /// Null counts every database as shown.
        /// </summary>
        public void FilterDatabaseNames(IEnumerable<string> names)
        {
            // An experiment without a database has a null DatabaseName, so it counts as shown only
            // when names is null or contains null.
            IsInShownDatabase = names == null || names.Contains(DatabaseName);
        }
    }
}
