/*
 * Keeps a shared registry of open analyses together with the file each one was loaded from or last
 * saved to, and wraps model frames so an analysis view can bind to them. The registry opens a file
 * by trying each analysis type's static LoadFromFile in turn, and the first one that returns an
 * analysis records its path. Save, save-as and revert then work against that recorded path.
 * Failures come back to the caller through the ref message and a false or null result rather than
 * as exceptions. The frame wrapper passes segmentation changes on as property notifications and
 * adds an included flag and a display colour.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using System.Reflection;
using RENRIVAN.HstudioNG.Models;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// The constructor subscribes to the frame's FrameChanged, so the frame holds a reference to
    /// this wrapper until Dispose unsubscribes.
    /// </summary>
    public class DataAnalysisFrame : INotifyPropertyChanged, IDisposable
    {
        public DataAnalysisFrame(ModelFrame frame)
        {
            Frame = frame;
            Frame.FrameChanged += Frame_FrameChanged;
        }

        public virtual void Dispose()
        {
            Frame.FrameChanged -= Frame_FrameChanged;
        }

        /// <summary>
        /// Only segmentation changes are passed on, as a "Segmentation" property change; other
        /// change kinds are dropped.
        /// </summary>
        private void Frame_FrameChanged(ModelFrame frame, ModelFrame.FrameChange change, object arg)
        {
            if (change == ModelFrame.FrameChange.Segmentation)
                NotifyPropertyChanged("Segmentation");
        }

        public ModelFrame Frame { get; private set; }
        public Guid ExperimentGuid { get; }

        private bool mIncluded = true;

        public bool Included
        {
            get { return mIncluded; }
            set
            {
                // Notifies only when the value really changes, so assigning the current value
                // raises nothing.
                if (mIncluded != value)
                {
                    mIncluded = value;
                    NotifyPropertyChanged("Included");
                }
            }
        }

        private System.Windows.Media.Color mColor = System.Windows.Media.Colors.Blue;
        public System.Windows.Media.Color Color
        {
            get { return mColor; }
            set
            {
                // Same guard as Included: assigning an equal colour raises no notification.
                if (mColor != value)
                {
                    mColor = value;
                    NotifyPropertyChanged("Color");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string strPropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
        }
    }

    public class DataAnalysisHandler
    {
        public static DataAnalysisHandler Instance = new DataAnalysisHandler();

        /// <summary>
        /// The argument is true after an analysis is added and false after one is removed.
        /// </summary>
        public event Action<bool> AnalysesListChanged;

        public List<DataAnalysis> Analyses { get { return mAnalyses; } }
        private List<DataAnalysis> mAnalyses = new List<DataAnalysis>();
        /// <summary>
        /// Only OpenAnalysis and SaveAnalysisAs add entries, so an analysis given straight to
        /// AddAnalysis has no path until it is saved-as.
        /// </summary>
        private Dictionary<DataAnalysis, string> mFilePaths = new Dictionary<DataAnalysis, string>();

        public void AddAnalysis(DataAnalysis analysis)
        {
            // Null and duplicate adds are ignored and raise no event.
            if (analysis == null || mAnalyses.Contains(analysis)) return;
            mAnalyses.Add(analysis);

            if (AnalysesListChanged != null)
            {
                AnalysesListChanged(true);
            }
        }

        /// <summary>
        /// Removes the analysis from the list and the path map, then disposes it, so callers must
        /// not use it afterward.
        /// </summary>
        public void CloseRemoveAnalysis(DataAnalysis analysis)
        {
            if (analysis == null || !mAnalyses.Contains(analysis)) return;
            mAnalyses.Remove(analysis);
            mFilePaths.Remove(analysis);
            analysis.Dispose();

            if (AnalysesListChanged != null)
            {
                AnalysesListChanged(false);
            }
        }

        /// <summary>
        /// Returns the loaded analysis without adding it to Analyses; the caller still needs
        /// AddAnalysis to register it.
        /// </summary>
        public DataAnalysis OpenAnalysis(string filePath, SegmentationStore segmentationStore, SynchronizationContext context, ref string message, CancellationToken cancel, IProgress<ProgressToken> progress = null)
        {
            ProgressGenerator gen = new ProgressGenerator(progress);

            // The order sets priority: PopulationAnalysis gets the first chance at the file, and
            // the loop stops at the first non-null result.
            Type[] analysisTypes = new Type[] { typeof(PopulationAnalysis), typeof(TrackingAnalysis) };

            DataAnalysis analysis = null;

            try
            {
                for (int i = 0; analysis == null && i < analysisTypes.Length; i++)
                {
                    MethodInfo mi = analysisTypes[i].GetMethod("LoadFromFile");
                    if (mi != null)
                    {
                        try
                        {
                            // The arguments must match LoadFromFile's parameter order. Each
                            // attempt gets a new progress token scaled to 100. A null result, or
                            // one that isn't a DataAnalysis, moves on to the next type.
                            analysis = mi.Invoke(null, new object[] { filePath, segmentationStore, context, cancel, gen.ObserveTo(100).NewTokenProgress() }) as DataAnalysis;
                        }
                        catch (TargetInvocationException tex)
                        {
                            // A NotSupportedException means the file isn't this type's format, so
                            // the next type is tried. Any other inner exception is rethrown
                            // unwrapped, and the outer catch turns it into the message.
                            if (!(tex.InnerException is NotSupportedException))
                            {
                                throw tex.InnerException ?? tex;
                            }
                        }
                    }
                }     
                     
                if (analysis == null)
                {
                    throw new Exception("Could not create analysis");
                }
    
                mFilePaths[analysis] = filePath;
                return analysis;
            }
            catch (Exception ex)
            {
                // Only the exception message is reported here, while the save and revert methods
                // report the full ToString, including the stack trace.
                message = ex.Message;
            }

            return null;
        }

        public bool SaveAnalysis(DataAnalysis analysis, ref string message)
        {
            if (analysis == null) return false;
            try
            {
                // With no recorded path nothing is written, yet the method still returns true.
                if (mFilePaths.ContainsKey(analysis)) analysis.Save(mFilePaths[analysis]);
            }
            catch (Exception ex)
            {
                message = ex.ToString();
                return false;
            }
            return true;
        }

        public bool SaveAnalysisAs(DataAnalysis analysis, string filePath, ref string message)
        {
            if (analysis == null) return false;
            try
            {
                analysis.Save(filePath);
                // The path is recorded only after Save succeeds, so a failed save-as keeps the
                // earlier path.
                mFilePaths[analysis] = filePath;
            }
            catch (Exception ex)
            {
                message = ex.ToString();
                return false;
            }
            return true;
        }

        public bool RevertAnalysis(DataAnalysis analysis, ref string message, CancellationToken cancel, IProgress<ProgressToken> progress = null)
        {
            ProgressGenerator gen = new ProgressGenerator(progress);
            if (analysis == null) return false;
            // With no recorded path the revert does nothing and reports success.
            if (mFilePaths.ContainsKey(analysis))
            {
                try
                {
                    analysis.Revert(mFilePaths[analysis], cancel, gen.ObserveTo(100).NewTokenProgress());
                }
                catch (Exception ex)
                {
                    message = ex.ToString();
                    return false;
                }
            }
            return true;
        }

        public string GetFilePath(DataAnalysis analysis)
        {
            // A null analysis makes the dictionary lookup throw ArgumentNullException.
            if (!mFilePaths.ContainsKey(analysis)) return null;
            return mFilePaths[analysis];
        }

        public DataAnalysis GetAnalysis(string filePath)
        {
            // A linear scan with an exact, case-sensitive string comparison, so paths that differ
            // only in case or separator style don't match; if two analyses share a path, whichever
            // the dictionary enumerates first is returned.
            foreach (var kvp in mFilePaths)
            {
                if (kvp.Value == filePath)
                    return kvp.Key;
            }
            return null;
        }

    }

}
