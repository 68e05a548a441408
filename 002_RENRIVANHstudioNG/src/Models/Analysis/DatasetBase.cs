using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using RENRIVAN.Common;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// Common part of the datasets: the frames of the group, their frame data per analysed
    /// timepoint, and reading and writing them. Subclasses choose the values kept per frame and
    /// calculate their data points from the included frames.
    /// </summary>
    public abstract class DatasetBase : IDataset
    {
        protected AnalysisBase mAnalysis;
        protected IFrameAnalysisProvider mFrameAnalysisProvider;
        protected List<ExperimentFrame> mFrames = new List<ExperimentFrame>();
        protected List<IDataset.DataPoint> mDataPoints = new List<IDataset.DataPoint>();

        public string Title { get; set; }

        public IEnumerable<IDataset.DataPoint> DataPoints => mDataPoints;

        public IEnumerable<DatasetFrameData> AllFrameData => mDataPoints.SelectMany(d => d.FrameData.Values).OfType<DatasetFrameData>();

        /// <summary>
        /// What every dataset keeps of a frame: the frame, the settings it was analysed with, and
        /// whether the user keeps it included.
        /// </summary>
        public class DatasetFrameData : IDataset.FrameData
        {
            public ExperimentFrame Frame;
            public FrameAnalysisSettings Settings;
            public bool Included = true;
        }

        protected DatasetBase(AnalysisBase analysis, IFrameAnalysisProvider frameAnalysisProvider)
        {
            mAnalysis = analysis;
            mFrameAnalysisProvider = frameAnalysisProvider;
        }

        public Timeline GetTimeline()
        {
            return mDataPoints.Any() ? new Timeline(mDataPoints.Select(d => d.Time)) : new Timeline();
        }

        /// <summary>
        /// All frames of the group with false; with true only the analysed frames the user keeps
        /// included.
        /// </summary>
        public IEnumerable<ExperimentFrame> GetDatasetFrames(bool includedOnly)
        {
            if (includedOnly)
            {
                return AllFrameData.Where(f => f.Included).Select(f => f.Frame);
            }
            return mFrames;
        }

        /// <summary>
        /// Sets the frames of the group and drops earlier results.
        /// </summary>
        public void SetFrames(IEnumerable<ExperimentFrame> frames)
        {
            mFrames = frames.ToList();
            mDataPoints.Clear();
        }

        /// <summary>
        /// Analyses the frames of the given timepoints in time order. A frame found in
        /// oldDatasets with the same settings keeps its old values.
        /// </summary>
        public void Analyse(IList<Timepoint> timeline, CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets = null)
        {
            var pg = new ProgressGenerator(progress);
            var oldFrameData = (oldDatasets ?? new IDataset[0])
                .OfType<DatasetBase>()
                .Where(d => d.GetType() == GetType())
                .SelectMany(d => d.AllFrameData)
                .GroupBy(f => f.Frame)
                .ToDictionary(g => g.Key, g => g.First());

            var framesPerTimeIndex = mFrames.GroupBy(f => f.TimeIndex).ToDictionary(g => g.Key, g => g.ToList());
            var dataPoints = new List<IDataset.DataPoint>();
            var previous = new Dictionary<FramePosition, FrameAnalysisData>();

            pg.PrepareTicks(Math.Max(1, timeline.Count), 100);
            foreach (var timepoint in timeline.OrderBy(t => t.Index))
            {
                cancel.ThrowIfCancellationRequested();
                pg.Tick();
                if (!framesPerTimeIndex.TryGetValue(timepoint.Index, out var frames))
                {
                    continue;
                }

                var dataPoint = CreateDataPoint();
                dataPoint.Time = timepoint;
                foreach (var frame in frames)
                {
                    var settings = mAnalysis.GetFrameSettings(frame);
                    settings.WithCells = NeedsCells;
                    DatasetFrameData frameData;
                    if (!NeedsCells && oldFrameData.TryGetValue(frame, out var old) && old.Settings != null && old.Settings.Identical(settings))
                    {
                        frameData = old;
                    }
                    else
                    {
                        var data = mFrameAnalysisProvider.ProvideData(frame, settings, mAnalysis.UseResultsCache);
                        if (data == null)
                        {
                            continue;
                        }
                        previous.TryGetValue(frame.Position, out var previousData);
                        frameData = CreateFrameData(frame, data, previousData);
                        previous[frame.Position] = data;
                    }
                    frameData.Frame = frame;
                    frameData.Settings = settings;
                    frameData.Included = mAnalysis.GetValidation(frame).Included;
                    dataPoint.FrameData[frame.Position] = frameData;
                }
                dataPoints.Add(dataPoint);
            }

            mDataPoints = dataPoints;
            Calculate();
        }

        /// <summary>
        /// True when the frame results must carry the cells, e.g. to follow them between
        /// timepoints.
        /// </summary>
        protected virtual bool NeedsCells => false;

        protected virtual IDataset.DataPoint CreateDataPoint()
        {
            return new IDataset.DataPoint();
        }

        /// <summary>
        /// Takes the values kept for one frame. previous is the result of the same position at the
        /// timepoint before, or null.
        /// </summary>
        protected abstract DatasetFrameData CreateFrameData(ExperimentFrame frame, FrameAnalysisData data, FrameAnalysisData previous);

        /// <summary>
        /// Calculates the data point values from the included frames.
        /// </summary>
        public abstract void Calculate();

        protected abstract DatasetFrameData NewFrameData();

        protected abstract void WriteFrameValues(XmlWriter writer, DatasetFrameData frameData);

        protected abstract void ReadFrameValues(XmlNode node, DatasetFrameData frameData);

        /// <summary>
        /// Writes the attributes that find the group again on loading, e.g. a condition.
        /// </summary>
        protected virtual void WriteKey(XmlWriter writer) { }

        protected virtual void ReadKey(XmlNode node, Experiment experiment) { }

        #region Loading and Saving

        public void SaveToXml(XmlWriter writer)
        {
            writer.WriteStartElement("Dataset");
            writer.WriteAttribute("Title", Title);
            WriteKey(writer);

            writer.WriteStartElement("Frames");
            foreach (var frame in mFrames)
            {
                writer.WriteStartElement("Frame");
                writer.WriteAttribute("GUID", frame.Frame.GUID);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            foreach (var dataPoint in mDataPoints)
            {
                writer.WriteStartElement("DataPoint");
                writer.WriteAttribute("Index", dataPoint.Time.Index);
                writer.WriteAttribute("Time", dataPoint.Time.Time, "o");
                foreach (DatasetFrameData frameData in dataPoint.FrameData.Values)
                {
                    writer.WriteStartElement("FrameData");
                    writer.WriteAttribute("GUID", frameData.Frame.Frame.GUID);
                    writer.WriteAttribute("Included", frameData.Included);
                    WriteFrameValues(writer, frameData);
                    frameData.Settings?.SaveToXML(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Reads the group and its frames. With loadResults the frame results are read too and the
        /// data points calculated; without, the dataset must be analysed again. Frames no longer
        /// in the experiment are dropped.
        /// </summary>
        public void LoadFromXml(XmlNode node, Experiment experiment, bool loadResults)
        {
            var frames = experiment.Data.AllFrames.ToDictionary(f => f.Frame.GUID);

            Title = node.GetAttributeString("Title");
            ReadKey(node, experiment);

            mFrames = new List<ExperimentFrame>();
            XmlNode framesNode = node.SelectSingleNode("Frames");
            if (framesNode != null)
            {
                foreach (XmlNode frameNode in framesNode.SelectNodes("Frame"))
                {
                    Guid? guid = frameNode.GetAttributeGuid("GUID");
                    if (guid.HasValue && frames.TryGetValue(guid.Value, out var frame))
                    {
                        mFrames.Add(frame);
                    }
                }
            }

            mDataPoints = new List<IDataset.DataPoint>();
            if (!loadResults)
            {
                return;
            }

            foreach (XmlNode dataPointNode in node.SelectNodes("DataPoint"))
            {
                var dataPoint = CreateDataPoint();
                dataPoint.Time = new Timepoint
                {
                    Index = dataPointNode.GetAttributeInt("Index") ?? 0,
                    Time = dataPointNode.GetAttributeDateTime("Time", "o") ?? DateTime.MinValue
                };
                foreach (XmlNode frameDataNode in dataPointNode.SelectNodes("FrameData"))
                {
                    Guid? guid = frameDataNode.GetAttributeGuid("GUID");
                    if (!guid.HasValue || !frames.TryGetValue(guid.Value, out var frame))
                    {
                        continue;
                    }
                    var frameData = NewFrameData();
                    frameData.Frame = frame;
                    frameData.Included = frameDataNode.GetAttributeBool("Included") ?? true;
                    frameData.Settings = FrameAnalysisSettings.LoadFromXML(frameDataNode);
                    ReadFrameValues(frameDataNode, frameData);
                    dataPoint.FrameData[frame.Position] = frameData;
                }
                mDataPoints.Add(dataPoint);
            }
            Calculate();
        }

        #endregion

        #region Statistics

        /// <summary>
        /// Mean, sample standard deviation and number of values.
        /// </summary>
        public struct Statistic
        {
            public double Mean;
            public double StdDev;
            public int N;

            public static Statistic Of(IEnumerable<double> values)
            {
                var list = values.Where(v => !double.IsNaN(v)).ToList();
                var statistic = new Statistic { N = list.Count, Mean = double.NaN, StdDev = double.NaN };
                if (list.Count > 0)
                {
                    statistic.Mean = list.Average();
                }
                if (list.Count > 1)
                {
                    double mean = statistic.Mean;
                    statistic.StdDev = Math.Sqrt(list.Sum(v => (v - mean) * (v - mean)) / (list.Count - 1));
                }
                return statistic;
            }
        }

        /// <summary>
        /// The included frame data of a data point.
        /// </summary>
        protected static IEnumerable<T> Included<T>(IDataset.DataPoint dataPoint) where T : DatasetFrameData
        {
            return dataPoint.FrameData.Values.OfType<T>().Where(f => f.Included);
        }

        #endregion
    }
}
