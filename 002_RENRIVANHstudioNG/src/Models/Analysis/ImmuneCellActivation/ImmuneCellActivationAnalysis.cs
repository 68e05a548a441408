/*
 * Immune cell activation is analysed as a time series: datasets are built per treatment, analysed,
 * and stored as XML with their settings and validation. A new setup creates the treatment datasets
 * first and then analyses them. A treatment change only rebuilds the datasets. Loading reads a
 * revision number. Revisions 1 and 2 load datasets with the flag false and are reanalysed in
 * PostLoadProcessing, while revision 3 loads with the flag true.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis.ImmuneCellActivation
{
  public class ImmuneCellActivationAnalysis : TimeseriesAnalysis
  {
    public ImmuneCellActivationAnalysis(IFrameAnalysisProvider frameAnalysis) : base(AnalysisType.ImmuneCellActivation, frameAnalysis) { }

    protected override void SetupNewInternal(CancellationToken cancel, IProgress<ProgressToken> progress, ICollection<IDataset> oldDatasets)
    {
      var levels = new ProgressGenerator(progress);
      // Treatment datasets must exist before Analyse runs; creation reports progress up to 10 and
      // analysis takes the rest up to 100.
      CreateTreatmentDatasets(Experiment, cancel, levels.ObserveTo(10).NewTokenProgress());
      Analyse(cancel, levels.ObserveTo(100).NewTokenProgress(), oldDatasets);
    }

    protected override void HandleTreatmentsChangedInternal(Experiment experiment, IProgress<ProgressToken> progress)
    {
      // No cancellation is possible here, and the datasets are rebuilt without being reanalysed.
      CreateTreatmentDatasets(experiment, CancellationToken.None, progress);
    }

    protected override IDataset CreateDataset()
    {
      return new ImmuneCellActivationDataset(this, mFrameAnalysisProvider);
    }

    protected override void PostLoadProcessing(CancellationToken cancel, IProgress<ProgressToken> progress)
    {
      // LoadRevision was set by LoadFromXml; only revisions 1 and 2 reach this reanalysis.
      if ((LoadRevision == 1) || (LoadRevision == 2))
      {
        var levels = new ProgressGenerator(progress);
        base.Analyse(cancel, levels.ObserveTo(100).NewTokenProgress(), null);
        // Marks the reanalysed result as unsaved so a later save writes it again as revision 3.
        HasUnsavedChanges = true;
      }

      base.PostLoadProcessing(cancel, progress);
    }

    protected override void SaveToXml(XmlReader reader, XmlWriter writer, CancellationToken cancel, IProgress<ProgressToken> progress)
    {
      writer.WriteStartElement("ImmuneCellActivationAnalysis");
      // LoadFromXml reads revision 3 with the dataset loading flag true.
      writer.WriteAttribute("Revision", 3);
      writer.WriteAttribute("EveryXTimepoint", EveryXTimepoint);
      SaveDatasetsToXml(writer, cancel, new IntProgress(progress));
      SaveValidation(writer);
      writer.WriteEndElement();
    }

    protected override void LoadFromXml(XmlReader reader, CancellationToken cancel, IProgress<ProgressToken> progress)
    {
      var levels = new ProgressGenerator(progress);

      var doc = new XmlDocument();
      doc.Load(reader);
      var node = doc.SelectSingleNode("ImmuneCellActivationAnalysis");
      if (node == null) { throw new NotSupportedException("Unknown analysis"); }

      // A missing Revision attribute counts as revision 1.
      LoadRevision = node.GetAttributeInt("Revision") ?? 1;

      if (LoadRevision == 3)
      {
        EveryXTimepoint = node.GetAttributeInt("EveryXTimepoint") ?? 1;
        LoadValidation(node);
        // Validation is loaded before the datasets, which report progress up to 95.
        LoadDatasetsFromXml(node, true, cancel, levels.ObserveTo(95).NewIntProgress());
      }
      else if ((LoadRevision == 2) || (LoadRevision == 1))
      {
        EveryXTimepoint = node.GetAttributeInt("EveryXTimepoint") ?? 1;
        LoadValidation(node);
        LoadDatasetsFromXml(node, false, cancel, levels.ObserveTo(95).NewIntProgress());
      }
      else
      {
        // Any other revision, such as 0 or 4, is rejected.
        throw new NotSupportedException("Unsupported revision");
      }
    }
  }
}
