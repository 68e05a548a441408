/*
 * Backs a results page that lists one wrapper per experiment in the experiment store and shows
 * them through a filtered, live-sorted collection view. The wrapper list follows the store's
 * collection through its change events. Filtering combines a search string over chosen text
 * fields, a set of analysis types and a set of database names. Refreshes run when the page is
 * activated or when the store raises NeedRefresh while the page is active. A refresh opens every
 * database, refreshes the store, loads the analysis lists that are still missing, and then closes
 * the databases again. While a refresh runs, the shared mDoingRefresh flag turns the view filter
 * into a pass-through and defers filtering to the end of the refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.UIBase;
using RENRIVAN.Common;
using RENRIVAN.WPFElements;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.ImageDatabase;
using RENRIVAN.UIBase.Metro;

namespace RENRIVAN.HstudioNG.UI.Functions.ResultsPage {
    public class VMResultsListPage : VMViewPage, IDisposable {
        IExperimentStore mExperimentStore;
        IVMExperimentAnalyses mExperimentAnalyses;
        /// <summary>
        /// A new source is created for each refresh and set to null in that refresh's finally
        /// block. Page deactivation and Dispose cancel through it, and the null-conditional calls
        /// cover the time when no refresh is running.
        /// </summary>
        CancellationTokenSource mRefreshCancellation;
        /// <summary>
        /// Re-entrancy guard. While it is true, new refresh calls return at once, FilterExperiment
        /// passes every item, and collection changes skip ApplyFilter.
        /// </summary>
        bool mDoingRefresh;
        IUIServices mUIServices;
        IStoredColorsets mPalettes;
        IDatabases mDatabases;
        IHstudioControl mHstudio;
        IApplication mApplication;

        public ObservableCollection<VMResultsPageExperiment> Experiments { get; }

        /// <summary>
        /// Reads the filtered view, not the raw collection, so it is false when every experiment is
        /// filtered out.
        /// </summary>
        public bool HasExperiments => ExperimentsView != null && !ExperimentsView.IsEmpty;
        public bool HasExperimentsOrLoading => HasExperiments || IsLoadingExperiments;

        public ICollectionView ExperimentsView { get; }

        VMResultsPageExperiment mSelectedExperiment;
        public VMResultsPageExperiment SelectedExperiment {
            get => mSelectedExperiment;
            set {
                if (SetProperty(ref mSelectedExperiment, value)) {
                    // Selection is exclusive: the new value gets IsSelected and IsChecked set to
                    // true and every other wrapper gets false. Setting null clears all of them.
                    Experiments.ForEach(e => e.IsSelected = e.IsChecked = e == value);
                    NotifyPropertyChanged(nameof(HasSelectedExperiment));
                }
            }
        }

        public bool HasSelectedExperiment => mSelectedExperiment != null;

        bool mIsLoadingExperiments;
        public bool IsLoadingExperiments {
            get => mIsLoadingExperiments;
            private set => SetProperty(ref mIsLoadingExperiments, value);
        }

        #region Filter settings

        string mFilterSearchString;
        public string FilterSearchString {
            get => mFilterSearchString;
            set {
                // Each real change to the search text re-runs the filter and recomputes
                // HasSetFilter.
                if (SetProperty(ref mFilterSearchString, value))
                    ApplyFilter();
            }
        }

        public List<VMFilterItem> FilterSearchIn { get; }
        public List<VMFilterItem> FilterResultTypes { get; }
        public List<VMFilterItem> FilterDatabaseNames { get; }

        bool mFilterOnResultTypes;
        public bool FilterOnResultTypes {
            get => mFilterOnResultTypes;
            set {
                if (SetProperty(ref mFilterOnResultTypes, value))
                    ApplyFilter();
            }
        }

        bool mFilterOnDatabaseNames;
        public bool FilterOnDatabaseNames {
            get => mFilterOnDatabaseNames;
            set {
                if (SetProperty(ref mFilterOnDatabaseNames, value))
                    ApplyFilter();
            }
        }

        bool mHasSetFilter;
        public bool HasSetFilter {
            get => mHasSetFilter;
            private set => SetProperty(ref mHasSetFilter, value);
        }

        /// <summary>
        /// A new command is built on every get. Its CanExecute reads HasSetFilter, which
        /// ApplyFilter keeps current.
        /// </summary>
        public ICommand ResetFilterCommand => new RelayCommand(p => ResetFilterSettings(), _ => HasSetFilter, "Reset",
                                                               Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.FilterRemoveOutline),
                                                               "Show all experiments and results");

        #endregion

        (Guid ExperimentGuid, string DataSetKey) mResultToShow;
        /// <summary>
        /// Write-only. Setting it stores the pair and starts a refresh that is not awaited.
        /// </summary>
        public (Guid ExperimentGuid, string DataSetKey) ResultToShow {
            set {
                mResultToShow = value;
                RefreshListAsync();
            }
        }

        public VMResultsListPage(IExperimentStore experimentStore, IVMExperimentAnalyses experimentAnalyses, IStoredColorsets palettes,
                                 IUIServices uiServices, IDatabases databases, IHstudioControl hstudio, IApplication application) {
            mExperimentStore = experimentStore;
            mExperimentAnalyses = experimentAnalyses;
            mUIServices = uiServices;
            mDatabases = databases;
            mHstudio = hstudio;
            mPalettes = palettes;
            mApplication = application;

            // Lets the page refresh itself when the store reports NeedRefresh (see
            // HandleExperimentStorePropertyChanged).
            mExperimentStore.PropertyChanged += HandleExperimentStorePropertyChanged;

            Experiments = new ObservableCollection<VMResultsPageExperiment>();
            // Any add, remove or clear of wrappers re-announces both visibility flags so bindings
            // update.
            Experiments.CollectionChanged += (s, e) => {
                NotifyPropertyChanged(nameof(HasExperiments));
                NotifyPropertyChanged(nameof(HasExperimentsOrLoading));
            };

            FilterResultTypes = new List<VMFilterItem>();
            // One unchecked item per analysis type, with the AnalysisType kept in Tag for
            // ApplyFilter and FilterExperimentByResultType. Ticking an item calls ApplyFilter.
            FilterResultTypes.AddRange(mExperimentAnalyses.AllAnalysisTypes()
                                        .Select(a => new VMFilterItem(a.NameLong, false, ApplyFilter, a.Type)));
            FilterDatabaseNames = new List<VMFilterItem>();
            // Database items carry the database name in Tag. Matching against an experiment's
            // database is by exact, case-sensitive string equality.
            FilterDatabaseNames.AddRange(mDatabases.Databases.Select(d => new VMFilterItem(d.Name, false, ApplyFilter, d.Name)));
            FilterSearchIn = new List<VMFilterItem>();
            // These titles are looked up by exact text with Single in
            // FilterExperimentBySearchString, so renaming one here makes that lookup throw. They
            // start checked, which is the no-filter default.
            FilterSearchIn.AddRange(new string[] { "Title", "Description", "Cell type(s)" }
                                     .Select(s => new VMFilterItem(s, true, ApplyFilter)));

            // The default view is shared with any binding to Experiments, so the filter and
            // sorting set here apply there as well.
            var view = CollectionViewSource.GetDefaultView(Experiments);
            view.Culture = System.Globalization.CultureInfo.CurrentCulture;
            view.Filter = e => FilterExperiment(e as VMResultsPageExperiment);
            view.CollectionChanged += (s, e) => NotifyPropertyChanged(nameof(HasExperiments));
            NotifyPropertyChanged(nameof(HasExperimentsOrLoading));

            //Does the filtering and sorting using binding
            (view as ICollectionViewLiveShaping).IsLiveSorting = true;
            (view as ICollectionViewLiveShaping).IsLiveFiltering = true;
            // With live filtering, a change to Title, Description or CellType on one item
            // re-evaluates the filter for that item without a full Refresh.
            var liveView = view as ICollectionViewLiveShaping;
            liveView.LiveFilteringProperties.Add(nameof(VMResultsPageExperiment.Title));
            liveView.LiveFilteringProperties.Add(nameof(VMResultsPageExperiment.Description));
            liveView.LiveFilteringProperties.Add(nameof(VMResultsPageExperiment.CellType));

            ExperimentsView = view;

            // Fills the wrappers from the store's current contents before listening for its later
            // changes.
            ResetExperiments();

            ((System.Collections.Specialized.INotifyCollectionChanged)mExperimentStore.Experiments).CollectionChanged += HandleExperimentCollectionChanged;

            // The refresh task is not awaited. Deactivation only requests cancellation, and the
            // running refresh stops at its next check.
            Page.Activated += () => RefreshListAsync();
            Page.Deactivated += () => mRefreshCancellation?.Cancel();
            ExperimentSorter = new ExperimentSorter(ExperimentsView);
        }

        public ExperimentSorter ExperimentSorter { get; set; }

        /// <summary>
        /// Unhooks the store events so the store no longer calls back into a disposed page, and
        /// cancels any refresh in progress.
        /// </summary>
        public void Dispose() {
            Page.Dispose();
            ((System.Collections.Specialized.INotifyCollectionChanged)mExperimentStore.Experiments).CollectionChanged -= HandleExperimentCollectionChanged;
            mRefreshCancellation?.Cancel();
            mExperimentStore.PropertyChanged -= HandleExperimentStorePropertyChanged;
        }


        public void OpenExperiment(RENRIVAN.HstudioNG.UI.Framework.VMExperiment experiment) {
            mApplication.ShowExperiment(experiment.Model);
        }

        /// <summary>
        /// Returns at once if a refresh is already running. Cancellation ends the refresh quietly,
        /// while other errors are logged and shown in a message box. Every exit path closes the
        /// databases and resets the loading flags.
        /// </summary>
        async Task RefreshListAsync() {
            if (mDoingRefresh)
                return;

            mDoingRefresh = true;
            IsLoadingExperiments = true;

            mRefreshCancellation = new CancellationTokenSource();
            var cancel = mRefreshCancellation.Token;

            // Records each database with the count returned by Open, so the finally block can
            // close it with that same count. The list stays empty when no database was opened.
            var dbOpenHandles = new List<(ImageDB mDB, int mOpenCount)>();
            try {
                // Databases are opened only when there is work to do: the store needs a refresh or
                // at least one experiment's analysis list is not loaded.
                if (mExperimentStore.NeedRefresh || Experiments.Any(e => !e.AnalysisDocuments.HasLoaded)) {
                    await Task.Run(() => {
                        foreach (var db in mDatabases.Databases) {
                            cancel.ThrowIfCancellationRequested();
                            dbOpenHandles.Add((db, db.Open(true)));
                        }
                    });
                }

                bool newInformation = false;

                // Loops because the store can set NeedRefresh again while refreshing. Each pass
                // runs on a worker thread with the same cancellation token.
                while (mExperimentStore.NeedRefresh) {
                    cancel.ThrowIfCancellationRequested();
                    await Task.Run(() => mExperimentStore.Refresh(cancel));
                    newInformation = true;
                }

                // Iterates a snapshot, since store changes during the awaits can add or remove
                // wrappers through HandleExperimentCollectionChanged.
                foreach (var experiment in Experiments.ToList()) {
                    cancel.ThrowIfCancellationRequested();
                    if (!experiment.AnalysisDocuments.HasLoaded) {
                        await experiment.AnalysisDocuments.LoadAnalysesListAsync();
                        newInformation = true;
                    }
                }

                // Filtering was deferred during the refresh, so it is applied once here, but only
                // when something was actually loaded.
                if (newInformation)
                    ApplyFilter();
            } catch (OperationCanceledException) {
                //do nothing
            } catch (Exception e) {
                App.LogException(e);
                mUIServices.MessageBoxes.Show("Load experiments", "An error was encountered when loading experiment list.",
                                              e.Message, MessageIcon.Error);
            } finally {
                // Cleared before the awaited close, so a deactivation in that window has nothing
                // to cancel.
                mRefreshCancellation = null;
                // Close errors are swallowed so that the flags below are always reset. Otherwise
                // mDoingRefresh would stay true and block every later refresh.
                try {
                    await Task.Run(() => {
                        foreach (var db in dbOpenHandles)
                            db.mDB.Close(db.mOpenCount);
                    });
                } catch { } //don't care
                IsLoadingExperiments = false;
                mDoingRefresh = false;
                NotifyPropertyChanged(nameof(HasExperimentsOrLoading));
            }
        }

        void HandleExperimentStorePropertyChanged(object sender, PropertyChangedEventArgs e) {
            // An inactive page ignores the signal and picks up the pending refresh on its next
            // activation.
            if (e.PropertyName == nameof(IExperimentStore.NeedRefresh) && Page.IsActive)
                RefreshListAsync();
        }

        void HandleExperimentCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            switch (e.Action) {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    // Each added model gets a new wrapper.
                    foreach (var experiment in e.NewItems)
                        AddExperiment(experiment as Experiment);
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    foreach (var experiment in e.OldItems) {
                        RemoveExperiment(experiment as Experiment);
                        // Compares the wrapper's Model by reference with the removed object.
                        if (SelectedExperiment?.Model == experiment)
                            SelectedExperiment = null;
                    }
                    break;

                // Replace, Move and Reset all rebuild the whole wrapper list. The return skips the
                // filter step below.
                default:
                    ResetExperiments();
                    return;
            }

            // During a refresh, filtering is left to the end of RefreshListAsync.
            if (!mDoingRefresh)
                ApplyFilter();
        }

        void ResetExperiments() {
            // Cleared first so no selection points at a wrapper that is about to be discarded.
            SelectedExperiment = null;
            Experiments.Clear();
            mExperimentStore.Experiments.ForEach(e => AddExperiment(e));
        }

        void AddExperiment(Experiment experiment) {
            Experiments.Add(new VMResultsPageExperiment(experiment, this, mExperimentAnalyses, mHstudio, mUIServices));
        }

        void RemoveExperiment(Experiment experiment) {
            if (SelectedExperiment?.Model == experiment)
                SelectedExperiment = null;
            // Matches by GUID and removes every wrapper with that GUID, not just the first. The
            // ToList snapshot avoids changing the collection while enumerating it.
            Experiments.Where(e => e.GUID == experiment.GUID).ToList().ForEach(e => Experiments.Remove(e));
        }

        /// <summary>
        /// A null sequence means that axis is not filtered. For example, with FilterOnResultTypes
        /// false, every wrapper gets null types. Each wrapper is told the checked types and names
        /// before the view re-runs FilterExperiment on every item.
        /// </summary>
        void ApplyFilter() {
            IEnumerable<AnalysisType> types =
                FilterOnResultTypes ? FilterResultTypes.Where(f => f.IsChecked).Select(f => (AnalysisType)f.Tag) : null;

            IEnumerable<string> names =
                FilterOnDatabaseNames ? FilterDatabaseNames.Where(f => f.IsChecked).Select(f => ((string)f.Tag)) : null;

            Experiments.ForEach(e => e.FilterAnalysisTypes(types));
            Experiments.ForEach(e => e.FilterDatabaseNames(names));
            ExperimentsView.Refresh();

            // True whenever any setting differs from its reset state: a type or database filter is
            // on, the search text has non-blank content, or some search field is unchecked.
            HasSetFilter = FilterOnResultTypes || FilterOnDatabaseNames || !string.IsNullOrWhiteSpace(FilterSearchString) ||
                           FilterSearchIn.Any(i => !i.IsChecked);

            NotifyPropertyChanged(nameof(HasExperimentsOrLoading));
        }

        bool FilterExperiment(VMResultsPageExperiment experiment) {
            // Passes everything while a refresh is running, so the list does not flicker as data
            // loads in.
            if (mDoingRefresh)
                return true;

            if (FilterExperimentBySearchString(experiment))
                if (FilterExperimentByResultType(experiment))
                    if (FilterExperimentByDatabaseName(experiment))
                        return true;

            // A selected experiment that is filtered out is deselected. Note that this runs from
            // inside the view's filter evaluation.
            if (SelectedExperiment == experiment)
                SelectedExperiment = null;
            return false;
        }

        bool FilterExperimentBySearchString(VMResultsPageExperiment experiment) {
            if (string.IsNullOrWhiteSpace(FilterSearchString))
                return true;

            // Matching is a case-insensitive substring test. For example, "hep" matches the title
            // "HepG2 run" because both sides are lowercased.
            var lFilter = FilterSearchString.ToLowerInvariant();
            if (FilterSearchIn.Single(i => i.Title == "Title").IsChecked && !string.IsNullOrEmpty(experiment.Title)) {
                if (experiment.Title.ToLowerInvariant().Contains(lFilter))
                    return true;
            }

            if (FilterSearchIn.Single(i => i.Title == "Description").IsChecked && !string.IsNullOrEmpty(experiment.Description)) {
                if (experiment.Description.ToLowerInvariant().Contains(lFilter))
                    return true;
            }

            if (FilterSearchIn.Single(i => i.Title == "Cell type(s)").IsChecked && !string.IsNullOrEmpty(experiment.CellType)) {
                if (experiment.CellType.ToLowerInvariant().Contains(lFilter))
                    return true;
            }

            // Also reached when no search field is checked while the search text is non-empty, so
            // then every experiment is hidden.
            return false;
        }

        bool FilterExperimentByResultType(VMResultsPageExperiment experiment) {
            // Experiments whose analysis list has not loaded yet pass. With the filter on but no
            // type checked, the Any test fails and the experiment is hidden.
            if (FilterOnResultTypes && experiment.AnalysisDocuments.HasLoaded) {
                var selectedTypes = FilterResultTypes.Where(i => i.IsChecked).Select(i => (AnalysisType)i.Tag);
                if (!experiment.AnalysisDocuments.Analyses.Any(a => selectedTypes.Contains(a.AnalysisType)))
                    return false;
            }

            return true;
        }

        bool FilterExperimentByDatabaseName(VMResultsPageExperiment experiment) {
            // Experiments with unloaded analysis lists pass here too. With the filter on and no
            // database checked, every loaded experiment is hidden.
            if (FilterOnDatabaseNames && experiment.AnalysisDocuments.HasLoaded) {
                var selectedDBs = FilterDatabaseNames.Where(d => d.IsChecked).Select(d => ((string)d.Tag));
                if (!selectedDBs.Contains(experiment.Model.Storage.Database.Name))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Writes backing fields and uses SetIsChecked so that each individual change does not
        /// trigger a filter pass. A single ApplyFilter at the end re-filters and clears
        /// HasSetFilter.
        /// </summary>
        void ResetFilterSettings() {
            FilterResultTypes.ForEach(i => i.SetIsChecked(false));
            FilterDatabaseNames.ForEach(i => i.SetIsChecked(false));
            FilterSearchIn.ForEach(i => i.SetIsChecked(true));
            mFilterSearchString = null;
            NotifyPropertyChanged(nameof(FilterSearchString));
            mFilterOnResultTypes = false;
            NotifyPropertyChanged(nameof(FilterOnResultTypes));
            mFilterOnDatabaseNames = false;
            NotifyPropertyChanged(nameof(FilterOnDatabaseNames));
            ApplyFilter();
        }

        /// <summary>
        /// A checkbox-like filter entry with a display title and an arbitrary Tag payload. It
        /// raises OnChecked whenever the user changes its checked state.
        /// </summary>
        public class VMFilterItem : VMBase {
            string mTitle;
            public string Title {
                get => mTitle;
                set => SetProperty(ref mTitle, value);
            }

            bool mIsChecked;
            public bool IsChecked {
                get => mIsChecked;
                set {
                    // Fires only on an actual change, because SetProperty returns false when the
                    // value is unchanged.
                    if (SetProperty(ref mIsChecked, value))
                        OnChecked?.Invoke();
                }
            }

            object mTag;
            public object Tag {
                get => mTag;
                set => SetProperty(ref mTag, value);
            }

            public event Action OnChecked;

            /// <summary>
            /// Sets fields directly, so no callback fires during construction, even if isChecked is
            /// true.
            /// </summary>
            public VMFilterItem(string title = null, bool isChecked = false, Action onChecked = null, object tag = null) {
                mTitle = title;
                mIsChecked = isChecked;
                mTag = tag;
                OnChecked += onChecked;
            }

            /// <summary>
            /// Changes the state and notifies bindings without raising OnChecked. Batch updates
            /// such as ResetFilterSettings rely on this.
            /// </summary>
            public void SetIsChecked(bool isChecked) {
                mIsChecked = isChecked;
                NotifyPropertyChanged(nameof(IsChecked));
            }
        }
    }
}
