/*
 * Proliferation variant of a timeseries analysis: it sets the analysis type, creates
 * ProliferationDataset instances and stores its own XML element. Setting up builds treatment
 * datasets and then runs the analysis. A treatment change only calls CreateTreatmentDatasets.
 * Loading accepts only revision 1 of the ProliferationAnalysis element.
 */
using System;
using RENRIVAN.Common;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using System.Collections.Generic;
using System.Threading;
using System.Xml;

namespace RENRIVAN.HstudioNG.Models.Analysis.Proliferation
{
    public class ProliferationAnalysis : TimeseriesAnalysis
    {
        #region Loading and Saving

        /// <summary>
        /// Writes one ProliferationAnalysis element with revision 1 and the EveryXTimepoint value,
        /// followed by the datasets and validation data. The reader argument is not used.
        /// </summary>
        protected override void SaveToXml(XmlReader reader, XmlWriter writer, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            writer.WriteStartElement("ProliferationAnalysis");
            writer.WriteAttribute("Revision", 1);
            writer.WriteAttribute("EveryXTimepoint", EveryXTimepoint);
            SaveDatasetsToXml(writer, cancel, new IntProgress(progress));
            SaveValidation(writer);
            writer.WriteEndElement();
        }

        protected override void LoadFromXml(XmlReader reader, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            ProgressGenerator progGen = new ProgressGenerator(progress);

            XmlDocument xml = new XmlDocument();
            xml.Load(reader);

            XmlNode analysis = xml.SelectSingleNode("ProliferationAnalysis");
            if (analysis == null)
            {
                throw new NotSupportedException("Unsupported analysis");
            }

            // A missing Revision is read as 1. Any other value stops loading with
            // NotSupportedException, as does a missing ProliferationAnalysis element.
            LoadRevision = analysis.GetAttributeInt("Revision") ?? 1;
            if (LoadRevision != 1)
            {
                throw new NotSupportedException("Unknown revision");
            }
            EveryXTimepoint = analysis.GetAttributeInt("EveryXTimepoint") ?? 1;
            // Validation is read before the datasets although it is saved after them. Both come
            // from the already loaded document, so element order in the file does not matter.
            // Dataset loading reports progress up to 95.
            LoadValidation(analysis);
            LoadDatasetsFromXml(analysis, true, cancel, progGen.ObserveTo(95).NewIntProgress());
        }

        #endregion

        public ProliferationAnalysis(IFrameAnalysisProvider frameAnalysis)
            : base(AnalysisType.Proliferation, frameAnalysis)
        {
        }

        protected override void SetupNewInternal(CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets)
        {
            ProgressGenerator progGen = new ProgressGenerator(progress);

            // Treatment datasets are created before Analyse runs, and oldDatasets are passed on to
            // it. The ObserveTo marks at 10 and 100 split the reported progress between the two
            // steps.
            CreateTreatmentDatasets(Experiment, cancel, progGen.ObserveTo(10).NewTokenProgress());
            Analyse(cancel, progGen.ObserveTo(100).NewTokenProgress(), oldDatasets);
        }

        protected override void HandleTreatmentsChangedInternal(Experiment experiment, IProgress<ProgressToken> progress)
        {
            // Calls only CreateTreatmentDatasets for the given experiment, without cancellation,
            // unlike setup, which then also calls Analyse.
            CreateTreatmentDatasets(experiment, CancellationToken.None, progress);
        }

        protected override IDataset CreateDataset()
        {
            return new ProliferationDataset(this, mFrameAnalysisProvider);
        }
    }
}
