/*
 * Motility analysis over a timeline. A new setup first builds one MotilityDataset per treatment
 * and then analyses them along the timeline of every EveryXTimepoint-th timepoint. Saving writes a
 * MotilityAnalysis element holding the revision, EveryXTimepoint, the datasets and the validation.
 * Loading reads the same element back and rejects any other element name or revision.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using RENRIVAN.Common;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis.Motility
{
    /// <summary>
    /// Timeseries analysis of cell speed and distance with one dataset per treatment.
    /// </summary>
    public class MotilityAnalysis : TimeseriesAnalysis
    {
        public MotilityAnalysis(IFrameAnalysisProvider frameAnalysis) : base(AnalysisType.Motility, frameAnalysis)
        {
        }

        protected override void SetupNewInternal(CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets)
        {
            var progGen = new ProgressGenerator(progress);
            // Dataset creation reports progress up to 10 and the analysis the rest up to 100; the
            // datasets must exist before Analyse, which works on them.
            CreateTreatmentDatasets(Experiment, cancel, progGen.ObserveTo(10).NewTokenProgress());
            Analyse(cancel, progGen.ObserveTo(100).NewTokenProgress(), oldDatasets);
        }

        protected override void HandleTreatmentsChangedInternal(Experiment experiment, IProgress<ProgressToken> progress)
        {
            // Only rebuilds the treatment datasets, without cancellation and without analysing
            // them.
            CreateTreatmentDatasets(experiment, CancellationToken.None, progress);
        }

        protected override IDataset CreateDataset()
        {
            return new MotilityDataset(this, mFrameAnalysisProvider);
        }

        protected override void SaveToXml(XmlReader reader, XmlWriter writer, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            writer.WriteStartElement("MotilityAnalysis");
            writer.WriteAttribute("Revision", 1);
            writer.WriteAttribute("EveryXTimepoint", EveryXTimepoint);
            SaveDatasetsToXml(writer, cancel, new IntProgress(progress));
            SaveValidation(writer);
            writer.WriteEndElement();
        }

        protected override void LoadFromXml(XmlReader reader, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var progGen = new ProgressGenerator(progress);
            var xml = new XmlDocument();
            xml.Load(reader);
            XmlNode analysis = xml.SelectSingleNode("MotilityAnalysis");
            if (analysis == null)
            {
                throw new NotSupportedException("Unsupported analysis");
            }
            // A missing Revision attribute is read as 1, and any revision other than 1 is refused.
            LoadRevision = analysis.GetAttributeInt("Revision") ?? 1;
            if (LoadRevision != 1)
            {
                throw new NotSupportedException("Unknown revision");
            }
            // A missing attribute means every timepoint; the setter also raises values below 1 to
            // 1.
            EveryXTimepoint = analysis.GetAttributeInt("EveryXTimepoint") ?? 1;
            LoadValidation(analysis);
            LoadDatasetsFromXml(analysis, true, cancel, progGen.ObserveTo(95).NewIntProgress());
        }
    }
}
