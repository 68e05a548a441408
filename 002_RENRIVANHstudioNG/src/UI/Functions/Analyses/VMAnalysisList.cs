/*
 * Keeps an observable list of VMAnalysisDocument wrappers that mirrors the documents in one
 * experiment's analysis store. The constructor builds the list from the store's current contents
 * and then follows the store's Analyses collection. Adds and removes are applied one at a time,
 * and any other change rebuilds the whole list. LoadAnalysesListAsync runs the store's LoadList on
 * a worker thread, and any changes it makes to that collection arrive through the same handler.
 * Dispose cancels a running load and detaches from the store.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.UIBase;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// View model the maintains a list of analyses 
    /// for an experiment
    /// </summary>
    public sealed class VMAnalysisList : VMBase
    {
        Experiment mExperiment;
        IAnalysisStore mStore;
        IUIServices mUIServices;

        /// <summary>
        /// Read-only view over mAnalyses, so consumers see every change but can only alter the list
        /// through this class.
        /// </summary>
        public ReadOnlyObservableCollection<VMAnalysisDocument> Analyses { get; }
        ObservableCollection<VMAnalysisDocument> mAnalyses = new ObservableCollection<VMAnalysisDocument>();

        CancellationTokenSource mLoadCTS;
        Task mLoadTask;
        /// <summary>
        /// Change notification for this property is raised from the store handler after every
        /// collection change.
        /// </summary>
        public bool HasAnalyses => Analyses.Any();

        object mOwnerVM;

        public VMAnalysisList(Experiment experiment, IAnalysisStore store, IUIServices uiServices, object ownerVM)
        {
            mExperiment = experiment;
            mStore = store;
            mUIServices = uiServices;
            mOwnerVM = ownerVM;

            Analyses = new ReadOnlyObservableCollection<VMAnalysisDocument>(mAnalyses);

            // Filled before subscribing, so documents already in the store get wrappers without
            // waiting for a change event.
            SynchronizeAnalysisList();

            ((INotifyCollectionChanged)mStore.Analyses).CollectionChanged += HandleStoreAnalysesCollectionChanged;
        }

        public void Dispose()
        {
            // Cancels the token passed to LoadList; the finally block in LoadAnalysesListAsync
            // then disposes the source.
            mLoadCTS?.Cancel();

            ((INotifyCollectionChanged)mStore.Analyses).CollectionChanged -= HandleStoreAnalysesCollectionChanged;
        }

        #region Loading

        bool mIsLoading;
        public bool IsLoading { get => mIsLoading; set => SetProperty(ref mIsLoading, value, "IsLoading"); }

        bool mHasLoadedList;
        /// <summary>
        /// True if the list has been loaded
        /// </summary>
        public bool HasLoaded => mHasLoadedList;
        
        /// <summary>
        /// Load the list of analysis titles if it hasn't been loaded, or a reload
        /// is forced.
        /// </summary>
        /// <param name="reload"></param>
        /// <returns></returns>
        public async Task LoadAnalysesListAsync(bool reload = false)
        {
            // For example, a second call with reload false returns at once, while reload true goes
            // on to load again.
            if (mHasLoadedList && !reload)
                return;

            // Cleared first, so HasLoaded reads false for the whole duration of a reload.
            mHasLoadedList = false;

            // Await the load that is already in progress
            if (IsLoading)
            {
                // A concurrent caller waits on the running task instead of starting a second
                // LoadList.
                await mLoadTask;
                return;
            }

            try
            {
                IsLoading = true;

                mLoadCTS = new CancellationTokenSource();

                // The task is stored before it is awaited so that concurrent callers can await
                // this same task.
                await (mLoadTask = Task.Run(() =>
                {
                    mStore.LoadList(mLoadCTS.Token);
                }));
            }
            finally
            {
                // These resets run whether LoadList completes, throws or is cancelled, and any
                // exception still reaches the caller.
                mLoadCTS.Dispose();
                mLoadCTS = null;

                IsLoading = false;

                mHasLoadedList = true;
            }
        }

        #endregion

        /// <summary>
        /// Add a new analysis to the experiment by adding the models and view models
        /// to the in-memory list, and a document to the backing store
        /// </summary>
        /// <param name="analysis"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public VMAnalysisDocument AddAnalysis(AnalysisBase analysis, string name)
        {
            // The document's fields are filled before it is added, so handlers of the store's Add
            // see a complete document.
            var doc = mStore.NewDocument();
            doc.Analysis = analysis;
            doc.AnalysisType = analysis.AnalysisType;
            doc.Name = name;
            doc.CreateTime = DateTime.Now;
            doc.IsPreview = false;

            var vmDoc = new VMAnalysisDocument(doc, mStore, mUIServices, mOwnerVM);
            // The wrapper is added before the store is told, so when the store's Add event
            // arrives, the handler finds a wrapper with this Model and does not add a second one.
            mAnalyses.Add(vmDoc);
            mStore.Add(doc);

            return vmDoc;
        }

        void HandleStoreAnalysesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                // Documents added elsewhere get new wrappers, while ones already wrapped, such as
                // those from AddAnalysis, are skipped.
                foreach (AnalysisDocument doc in e.NewItems.OfType<AnalysisDocument>())
                {
                    if (!mAnalyses.Any((a) => a.Model == doc))
                    {
                        mAnalyses.Add(new VMAnalysisDocument(doc, mStore, mUIServices, mOwnerVM));
                    }
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (AnalysisDocument doc in e.OldItems.OfType<AnalysisDocument>())
                {
                    // If no wrapper matches, FirstOrDefault yields null and Remove simply returns
                    // false.
                    mAnalyses.Remove(mAnalyses.FirstOrDefault((a) => a.Model == doc));
                }
            }
            else
            {
                // Reset, Replace and Move are not tracked item by item, so the list is rebuilt
                // from the store with all-new wrappers.
                SynchronizeAnalysisList();
            }

            NotifyPropertyChanged("HasAnalyses");
        }

        void SynchronizeAnalysisList()
        {
            // Clearing discards every existing wrapper, including any loaded one, before new
            // wrappers are created.
            mAnalyses.Clear();
            foreach (var doc in mStore.Analyses)
            {
                mAnalyses.Add(new VMAnalysisDocument(doc, mStore, mUIServices, mOwnerVM));
            }
        }
    }
}
