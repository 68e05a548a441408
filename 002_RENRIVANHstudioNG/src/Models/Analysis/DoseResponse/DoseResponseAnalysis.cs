/*
 * Builds one dose-response dataset per condition and analyses them over the whole timeline, then
 * saves and loads them together with the validation choices. SetupNewInternal first fills
 * mDatasets through CreateConditionDatasets and only then calls Analyse with the old datasets.
 * Saving writes a DoseResponseAnalysis element of revision 1. Loading accepts only that element
 * and revision, reads the validation and then the datasets with their stored results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using RENRIVAN.Common;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis.DoseResponse
{
    /// <summary>
    /// Kinetic dose response: one dataset per condition of the experiment, over the whole
    /// timeline.
    /// </summary>
    public class DoseResponseAnalysis : TimeseriesAnalysis
    {
        public DoseResponseAnalysis(IFrameAnalysisProvider frameAnalysis) : base(AnalysisType.DoseResponse, frameAnalysis)
        {
        }

        protected override void SetupNewInternal(CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets)
        {
            var progGen = new ProgressGenerator(progress);
            CreateConditionDatasets(Experiment, cancel);
            // Progress stands at 10 once the datasets exist, and the analysis reports through a
            // progress observed up to 100.
            progGen.Report(10);
            Analyse(cancel, progGen.ObserveTo(100).NewTokenProgress(), oldDatasets);
        }

        protected override void HandleTreatmentsChangedInternal(Experiment experiment, IProgress<ProgressToken> progress)
        {
            // Dose response is built from the conditions, so treatments do not change it.
        }

        protected override IDataset CreateDataset()
        {
            return new DoseResponseDataset(this, mFrameAnalysisProvider);
        }

        /// <summary>
        /// One dataset per condition with the frames of its control and dose wells.
        /// </summary>
        private void CreateConditionDatasets(Experiment experiment, CancellationToken cancel)
        {
            // Earlier datasets are dropped, and their results reach the new ones only through the
            // oldDatasets given to Analyse.
            mDatasets.Clear();
            foreach (var condition in experiment.ConditionsAndDoses.Conditions)
            {
                cancel.ThrowIfCancellationRequested();
                var dataset = (DoseResponseDataset)CreateDataset();
                dataset.Title = condition.Title;
                dataset.ExperimentalCondition = new ExperimentalCondition(condition, experiment);
                // A frame is kept when its well is in the control or in any dose of the condition,
                // and the Where over AllFrames adds each frame once even if its well is in several
                // lists.
                var wellIDs = dataset.WellLists.SelectMany(l => l.WellIDs).ToList();
                // SetFrames also clears the data points, so the dataset holds no results until it
                // is analysed.
                dataset.SetFrames(experiment.Data.AllFrames.Where(f => wellIDs.Contains(f.Position.WellID)));
                mDatasets.Add(dataset);
            }
        }

        protected override void SaveToXml(XmlReader reader, XmlWriter writer, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            writer.WriteStartElement("DoseResponseAnalysis");
            // This revision is the only one LoadFromXml accepts.
            writer.WriteAttribute("Revision", 1);
            SaveDatasetsToXml(writer, cancel, new IntProgress(progress));
            SaveValidation(writer);
            writer.WriteEndElement();
        }

        protected override void LoadFromXml(XmlReader reader, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var progGen = new ProgressGenerator(progress);
            var xml = new XmlDocument();
            xml.Load(reader);
            XmlNode analysis = xml.SelectSingleNode("DoseResponseAnalysis");
            if (analysis == null)
            {
                throw new NotSupportedException("Unsupported analysis");
            }
            // A missing Revision attribute counts as revision 1.
            LoadRevision = analysis.GetAttributeInt("Revision") ?? 1;
            if (LoadRevision != 1)
            {
                throw new NotSupportedException("Unknown revision");
            }
            // Validation is read before the datasets, which load with their results and are
            // recalculated.
            LoadValidation(analysis);
            LoadDatasetsFromXml(analysis, true, cancel, progGen.ObserveTo(95).NewIntProgress());
        }
    }
}
