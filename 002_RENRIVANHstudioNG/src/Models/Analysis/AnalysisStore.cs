/*
 * Keeps the list of stored results of one experiment as an observable collection of
 * AnalysisDocument. AnalysisStorages enumerates the result folders the image database lists for
 * the experiment and creates or deletes them. LoadList reconciles the list against those folders:
 * documents already listed are reused by directory path, new folders get new documents, and
 * documents whose folder is gone are removed. Documents never saved have no storage and are kept.
 * Every change to the list runs on the synchronization context the store was created on.
 * AnalysisStores gives each experiment object one shared store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// The results of one experiment, stored in the analyses folder of the experiment's database.
    /// </summary>
    public class AnalysisStore : IAnalysisStore
    {
        private readonly Experiment mExperiment;
        private readonly IAnalysisFactory mFactory;
        private readonly IAnalysisStorages mStorages;
        /// <summary>
        /// Changed only through OnContext.
        /// </summary>
        private readonly ObservableCollection<AnalysisDocument> mAnalyses = new ObservableCollection<AnalysisDocument>();
        /// <summary>
        /// Captured at construction. It is null when the store is built without a context, and then
        /// changes run on the calling thread.
        /// </summary>
        private readonly SynchronizationContext mContext;

        public ReadOnlyObservableCollection<AnalysisDocument> Analyses { get; }

        public AnalysisStore(Experiment experiment, IAnalysisFactory factory)
        {
            mExperiment = experiment;
            mFactory = factory;
            mStorages = new AnalysisStorages(experiment);
            mContext = SynchronizationContext.Current;
            Analyses = new ReadOnlyObservableCollection<AnalysisDocument>(mAnalyses);
        }

        /// <summary>
        /// Reads the descriptions of all stored results. Results already listed keep their
        /// document; a result whose description cannot be read is left out.
        /// </summary>
        public void LoadList(CancellationToken cancel)
        {
            var documents = new List<AnalysisDocument>();
            foreach (var storage in mStorages)
            {
                cancel.ThrowIfCancellationRequested();
                // A result already listed is matched by its directory path, so reloading keeps the
                // same document and any analysis it has open.
                var existing = mAnalyses.FirstOrDefault(d => d.Storage != null && d.Storage.Directory.Path == storage.Directory.Path);
                if (existing != null)
                {
                    documents.Add(existing);
                    continue;
                }
                // A description that fails to load is written to the console and the folder
                // skipped. The rest of the list still loads.
                try
                {
                    storage.LoadDescription();
                    documents.Add(new AnalysisDocument(mStorages, storage, mExperiment, mFactory));
                }
                catch (Exception e)
                {
                    Console.WriteLine("AnalysisStore: Could not read result at " + storage.Directory.Path + ": " + e.Message);
                }
            }
            OnContext(() =>
            {
                // Removes listed documents whose folder no longer appeared. Documents with no
                // storage yet are unsaved and stay in the list.
                foreach (var document in mAnalyses.Except(documents).Where(d => d.Storage != null).ToList())
                {
                    mAnalyses.Remove(document);
                }
                foreach (var document in documents.Except(mAnalyses).ToList())
                {
                    mAnalyses.Add(document);
                }
            });
        }

        public void Add(AnalysisDocument analysis)
        {
            OnContext(() =>
            {
                // Adding a document already in the list does nothing.
                if (!mAnalyses.Contains(analysis))
                {
                    mAnalyses.Add(analysis);
                }
            });
        }

        public void Remove(AnalysisDocument analysis)
        {
            OnContext(() => mAnalyses.Remove(analysis));
        }

        public AnalysisDocument NewDocument()
        {
            // The new document has no storage and is not listed; the caller adds it through Add.
            return new AnalysisDocument(mStorages, null, mExperiment, mFactory);
        }

        /// <summary>
        /// The list is bound to views, so it is changed on the context the store was created on.
        /// </summary>
        private void OnContext(Action action)
        {
            if (mContext == null || mContext == SynchronizationContext.Current)
            {
                action();
            }
            else
            {
                // Send blocks until the action has run on the store's context.
                mContext.Send(_ => action(), null);
            }
        }
    }

    /// <summary>
    /// The result folders of one experiment in its database.
    /// </summary>
    public class AnalysisStorages : IAnalysisStorages
    {
        private readonly Experiment mExperiment;

        public AnalysisStorages(Experiment experiment)
        {
            mExperiment = experiment;
        }

        private ImageDB Database => mExperiment.Storage.Database;

        public IAnalysisStorage NewStorage()
        {
            var guid = Guid.NewGuid();
            // The new GUID identifies the folder the database creates for this experiment.
            return new AnalysisStorage(Database.CreateAnalysisStorage(mExperiment.GUID, guid), guid);
        }

        public void DeleteStorage(IAnalysisStorage storage)
        {
            // A folder already gone is ignored; otherwise it is deleted with its contents.
            if (Directory.Exists(storage.Directory.Path))
            {
                Directory.Delete(storage.Directory.Path, true);
            }
        }

        public IEnumerator<IAnalysisStorage> GetEnumerator()
        {
            // The database is queried again on each enumeration, and the list is built in full
            // before enumeration starts. Entries with no directory are skipped.
            var storages = new List<IAnalysisStorage>();
            foreach (var guid in Database.ListAnalysisStorages(mExperiment.GUID))
            {
                var directory = Database.GetAnalysisStorage(mExperiment.GUID, guid);
                if (directory != null)
                {
                    storages.Add(new AnalysisStorage(directory, guid));
                }
            }
            return storages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One store per experiment object, kept for the life of the application so every view of it
    /// sees the same list, and its results read the frames that experiment has loaded.
    /// </summary>
    public class AnalysisStores : IAnalysisStores
    {
        private readonly IAnalysisFactory mFactory;
        /// <summary>
        /// Entries are never removed, so a store lives as long as this object.
        /// </summary>
        private readonly Dictionary<Experiment, IAnalysisStore> mStores = new Dictionary<Experiment, IAnalysisStore>();

        public AnalysisStores(IAnalysisFactory factory)
        {
            mFactory = factory;
        }

        public IAnalysisStore StoreForExperiment(Experiment experiment)
        {
            // The lock makes concurrent callers for the same experiment get the same store rather
            // than two.
            lock (mStores)
            {
                if (!mStores.TryGetValue(experiment, out var store))
                {
                    mStores[experiment] = store = new AnalysisStore(experiment, mFactory);
                }
                return store;
            }
        }
    }
}
