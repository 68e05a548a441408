/*
 * Builds time-course graphs for the proliferation, motility and immune cell activation results.
 * Each subclass's Update clears Graphs and adds one graph per measured quantity through
 * CreateGraph. CreateGraph turns every dataset into one colored series of its data points of the
 * given type. X is the time since the earliest data point in ticks, and y and the error come from
 * the supplied delegates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.ImmuneCellActivation;
using RENRIVAN.HstudioNG.Models.Analysis.Motility;
using RENRIVAN.HstudioNG.Models.Analysis.Proliferation;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// A result shown as graphs over time, one series per dataset.
    /// </summary>
    public abstract class VMTimeseriesAnalysisView : VMAnalysisView
    {
        /// <summary>
        /// Rebuilt from scratch by each subclass's Update.
        /// </summary>
        public ObservableCollection<VMTimeseriesGraph> Graphs { get; } = new ObservableCollection<VMTimeseriesGraph>();

        protected VMTimeseriesAnalysisView(AnalysisBase analysis, VMAnalysisDocument document, IUIServices uiServices) : base(analysis, document, uiServices)
        {
        }

        /// <summary>
        /// One graph of a value per data point, e.g. the mean cell count. The time is counted from
        /// the first timepoint of the analysis.
        /// </summary>
        protected VMTimeseriesGraph CreateGraph<T>(AnalysisBase analysis, string title, string unit, Func<T, double> value, Func<T, double> error = null) where T : IDataset.DataPoint
        {
            // The graph title and the y-axis title are the same text; Unit is the suffix passed
            // for values.
            var graph = new VMTimeseriesGraph { IsVisible = true, Title = title, Unit = unit, YAxisTitle = title };
            // The origin is the earliest data point over all datasets, shared by every series of
            // the graph; DefaultIfEmpty keeps Min from throwing when there are no data points.
            var first = analysis.Datasets.SelectMany(d => d.DataPoints).Select(d => d.Time.Time).DefaultIfEmpty().Min();
            // Advanced for every DatasetBase, so colors follow dataset order even when a dataset
            // has no points of type T.
            int n = 0;
            foreach (var dataset in analysis.Datasets.OfType<DatasetBase>())
            {
                var series = new VMDataseries { Title = dataset.Title, Color = SeriesColor(n++) };
                // Data points of other types are skipped by OfType.
                foreach (var dataPoint in dataset.DataPoints.OfType<T>())
                {
                    // E.g. a point 30 min after the origin gets x = 18,000,000,000 ticks; without
                    // an error delegate the error is NaN.
                    series.AddDataPoint(new VMDataseriesDataPoint
                    {
                        XValue = (dataPoint.Time.Time - first).Ticks,
                        YValue = value(dataPoint),
                        Error = error != null ? error(dataPoint) : double.NaN
                    });
                }
                graph.AddDataseries(series);
            }
            return graph;
        }
    }

    /// <summary>
    /// Three graphs: cell count and confluence with standard deviations, and growth rate without.
    /// </summary>
    public class VMProliferationAnalysisView : VMTimeseriesAnalysisView
    {
        public VMProliferationAnalysisView(ProliferationAnalysis analysis, VMAnalysisDocument document, IUIServices uiServices) : base(analysis, document, uiServices)
        {
        }

        protected override void Update(AnalysisBase analysis)
        {
            Graphs.Clear();
            // The growth rate has no error delegate, so its points carry NaN errors.
            Graphs.Add(CreateGraph<ProliferationDataset.ProliferationDataPoint>(analysis, "Cell count [#]", " cells", d => d.CellCount.Mean, d => d.CellCount.StdDev));
            Graphs.Add(CreateGraph<ProliferationDataset.ProliferationDataPoint>(analysis, "Relative growth rate [%/h]", " %/h", d => d.GrowthRate));
            Graphs.Add(CreateGraph<ProliferationDataset.ProliferationDataPoint>(analysis, "Confluence [%]", " %", d => d.Confluence.Mean, d => d.Confluence.StdDev));
        }
    }

    public class VMMotilityAnalysisView : VMTimeseriesAnalysisView
    {
        public VMMotilityAnalysisView(MotilityAnalysis analysis, VMAnalysisDocument document, IUIServices uiServices) : base(analysis, document, uiServices)
        {
        }

        protected override void Update(AnalysisBase analysis)
        {
            Graphs.Clear();
            Graphs.Add(CreateGraph<MotilityDataset.MotilityDataPoint>(analysis, "Mean cell speed [µm/h]", " µm/h", d => d.Speed.Mean, d => d.Speed.StdDev));
            // Accumulated distance has no error delegate, so its errors are NaN.
            Graphs.Add(CreateGraph<MotilityDataset.MotilityDataPoint>(analysis, "Accumulated mean cell distance [µm]", " µm", d => d.AccumulatedDistance));
        }
    }

    public class VMImmuneCellActivationAnalysisView : VMTimeseriesAnalysisView
    {
        public VMImmuneCellActivationAnalysisView(ImmuneCellActivationAnalysis analysis, VMAnalysisDocument document, IUIServices uiServices) : base(analysis, document, uiServices)
        {
        }

        protected override void Update(AnalysisBase analysis)
        {
            Graphs.Clear();
            // Four graphs in this order: speed, accumulated distance, volume and clustering, with
            // distance the only one without a deviation.
            Graphs.Add(CreateGraph<ImmuneCellActivationDataset.ImmuneCellActivationDataPoint>(analysis, "Average speed [µm/h]", " µm/h", d => d.Speed.Mean, d => d.Speed.StdDev));
            Graphs.Add(CreateGraph<ImmuneCellActivationDataset.ImmuneCellActivationDataPoint>(analysis, "Accumulated distance [µm]", " µm", d => d.AccumulatedDistance));
            Graphs.Add(CreateGraph<ImmuneCellActivationDataset.ImmuneCellActivationDataPoint>(analysis, "Volume [µm³]", " µm³", d => d.Volume.Mean, d => d.Volume.StdDev));
            Graphs.Add(CreateGraph<ImmuneCellActivationDataset.ImmuneCellActivationDataPoint>(analysis, "Cell clustering [%]", " %", d => d.Clustering.Mean, d => d.Clustering.StdDev));
        }
    }
}
