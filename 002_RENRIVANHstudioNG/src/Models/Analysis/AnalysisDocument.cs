/*
 * Holds one stored result of an experiment. It mirrors the storage's description into bindable
 * properties and holds the AnalysisBase once it is loaded or created. Open hands out handles that
 * reference-count the experiment's storage. The first Open opens the storage, and disposing the
 * last handle closes it and disposes the analysis. LoadFromStorage uses the factory to build the
 * analysis for the stored type and reads analysis.xml into it. SaveToStorage creates a storage on
 * the first save, updates the description, and writes the analysis through a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// One stored result of an experiment: its description, and the analysis once it is loaded or
    /// created. The analysis is kept while the document is open and released when the last open
    /// handle is closed.
    /// </summary>
    public class AnalysisDocument : NotifyPropertyBase
    {
        /// <summary>
        /// Name of the analysis XML inside the storage directory, used by both load and save.
        /// </summary>
        private const string AnalysisFileName = "analysis.xml";

        private readonly IAnalysisStorages mStorages;
        private readonly IAnalysisFactory mFactory;
        private readonly Experiment mExperiment;
        /// <summary>
        /// Guards mOpenCount and mStorageHandle, which Open and Release change from any thread.
        /// </summary>
        private readonly object mLock = new object();
        private int mOpenCount;
        /// <summary>
        /// -1 while no handle to the experiment storage is held.
        /// </summary>
        private int mStorageHandle = -1;

        public IAnalysisStorage Storage { get; private set; }

        AnalysisBase mAnalysis;
        /// <summary>
        /// Set by LoadFromStorage and cleared by Release when the last handle goes.
        /// </summary>
        public AnalysisBase Analysis { get => mAnalysis; set => SetProperty(ref mAnalysis, value); }

        AnalysisType mAnalysisType;
        public AnalysisType AnalysisType { get => mAnalysisType; set => SetProperty(ref mAnalysisType, value); }

        string mName;
        public string Name { get => mName; set => SetProperty(ref mName, value); }

        DateTime mCreateTime;
        public DateTime CreateTime { get => mCreateTime; set => SetProperty(ref mCreateTime, value); }

        DateTime mLastSaveTime;
        public DateTime LastSaveTime { get => mLastSaveTime; set => SetProperty(ref mLastSaveTime, value); }

        bool mIsPreview;
        /// <summary>
        /// Copied onto the analysis when it is loaded.
        /// </summary>
        public bool IsPreview { get => mIsPreview; set => SetProperty(ref mIsPreview, value); }

        /// <summary>
        /// storage is null for a new document; it gets one on the first save.
        /// </summary>
        public AnalysisDocument(IAnalysisStorages storages, IAnalysisStorage storage, Experiment experiment, IAnalysisFactory factory)
        {
            mStorages = storages;
            mFactory = factory;
            mExperiment = experiment;
            Storage = storage;
            // Without a storage the description properties keep their defaults until set by the
            // caller.
            if (storage != null)
            {
                AnalysisType = storage.Description.Type;
                Name = storage.Description.Name;
                CreateTime = storage.Description.CreateTime;
                LastSaveTime = storage.Description.LastSaveTime;
            }
        }

        /// <summary>
        /// Keeps the experiment's storage open until the returned handle is passed to Close or
        /// disposed.
        /// </summary>
        public IDisposable Open()
        {
            lock (mLock)
            {
                // Post-increment, so only the call that takes the count from 0 to 1 opens the
                // storage. Two Open calls open it once and leave the count at 2.
                if (mOpenCount++ == 0)
                {
                    mStorageHandle = mExperiment.Storage.Open();
                }
            }
            return new Handle(this);
        }

        public void Close(IDisposable handle)
        {
            // A null handle is ignored. Disposing a real handle ends in Release through
            // Handle.Dispose.
            handle?.Dispose();
        }

        private void Release()
        {
            AnalysisBase analysis = null;
            lock (mLock)
            {
                // Only the release that brings the count back to 0 closes the storage and takes
                // the analysis to dispose.
                if (--mOpenCount == 0)
                {
                    mExperiment.Storage.Close(mStorageHandle);
                    mStorageHandle = -1;
                    analysis = Analysis;
                }
            }
            // The analysis is cleared and disposed after the lock is left, so its Dispose and the
            // property-change notification run outside mLock.
            if (analysis != null)
            {
                // Cleared before Dispose so listeners never see an analysis that is already
                // disposed.
                Analysis = null;
                analysis.Dispose();
            }
        }

        private class Handle : IDisposable
        {
            private AnalysisDocument mDocument;

            public Handle(AnalysisDocument document)
            {
                mDocument = document;
            }

            /// <summary>
            /// The exchange clears the reference atomically, so even two threads disposing at once
            /// release the document only once.
            /// </summary>
            public void Dispose()
            {
                // A second dispose does nothing.
                Interlocked.Exchange(ref mDocument, null)?.Release();
            }
        }

        /// <summary>
        /// Reads the analysis of the stored result.
        /// </summary>
        public void LoadFromStorage(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Needs Storage to be set; a new document has none until its first save. The
            // description is re-read so the type is current.
            Storage.LoadDescription();
            var analysis = mFactory.CreateAnalysis(Storage.Description.Type);
            // The factory gives null for types it has no analysis for.
            if (analysis == null)
            {
                throw new NotSupportedException("Unsupported analysis type");
            }
            // The experiment must be attached before Load, since datasets are loaded against it.
            analysis.AddExperiment(mExperiment);
            using (var reader = XmlReader.Create(Path.Combine(Storage.Directory.Path, AnalysisFileName)))
            {
                analysis.Load(reader, cancel, progress);
            }
            analysis.IsPreview = IsPreview;
            // Assigned only after a complete load, so a failed or cancelled load leaves Analysis
            // unchanged.
            Analysis = analysis;
        }

        /// <summary>
        /// Writes the description and the analysis. The analysis is written beside the old file
        /// first, so a failed save keeps the old result.
        /// </summary>
        public void SaveToStorage(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            if (Storage == null)
            {
                // The first save creates the result folder.
                Storage = mStorages.NewStorage();
            }

            // One timestamp serves both the stored description and LastSaveTime.
            var now = DateTime.Now;
            var description = Storage.Description;
            description.Type = AnalysisType;
            description.Name = Name;
            description.CreateTime = CreateTime;
            description.LastSaveTime = now;
            // The description always names just this experiment.
            description.Experiments.Clear();
            description.Experiments.Add(mExperiment.GUID);

            if (Analysis != null)
            {
                string path = Path.Combine(Storage.Directory.Path, AnalysisFileName);
                string tempPath = path + ".tmp";
                // The previous file, if any, is passed to the analysis as reader; otherwise reader
                // is null.
                using (var reader = File.Exists(path) ? XmlReader.Create(path) : null)
                using (var writer = XmlWriter.Create(tempPath, new XmlWriterSettings { Indent = true }))
                {
                    writer.WriteStartDocument();
                    Analysis.Save(reader, writer, cancel, progress);
                    writer.WriteEndDocument();
                }
                // File.Move fails when the target exists, so the old file is removed first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tempPath, path);
            }

            // Reached only when the analysis file was written, so a failed write leaves the stored
            // description as it was.
            Storage.SaveDescription();
            LastSaveTime = now;
        }

        public void DeleteStorage()
        {
            if (Storage != null)
            {
                // With Storage cleared, a later save creates a new folder.
                mStorages.DeleteStorage(Storage);
                Storage = null;
            }
        }

        public void Rename(string name)
        {
            Name = name;
            // Without a storage the name is kept in memory and written on the first save.
            if (Storage != null)
            {
                Storage.Description.Name = name;
                Storage.SaveDescription();
            }
        }
    }
}
