/*
 * Shows table-style analysis results as rows of formatted strings. The cell count view lists, per
 * dataset, the first data point's cell density mean and deviation, confluence and number of
 * positions. The cell QC view adds one row per capture frame, sorted by well and position. The
 * morphology view builds one column per dataset and one row per cell feature. Each Update clears
 * and refills its collections, so the rows reflect the latest analysis passed in.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.CellCount;
using RENRIVAN.HstudioNG.Models.Analysis.CellQC;
using RENRIVAN.HstudioNG.Models.Analysis.SingleMorphology;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// One row of a result table: a label and its values, formatted.
    /// </summary>
    public class VMResultRow
    {
        public string Title { get; set; }
        public List<string> Values { get; set; }
    }

    /// <summary>
    /// Cell density per treatment at the analysed timepoint.
    /// </summary>
    public class VMCellCountAnalysisView : VMAnalysisView
    {
        /// <summary>
        /// Five headers, but each row's Values holds four strings; the treatment column is the
        /// row's Title.
        /// </summary>
        public List<string> Columns { get; } = new List<string> { "Treatment", "Cell count [#/cm²]", "Std. dev", "Confluence [%]", "Positions" };

        public ObservableCollection<VMResultRow> Rows { get; } = new ObservableCollection<VMResultRow>();

        public VMCellCountAnalysisView(CellCountAnalysis analysis, VMAnalysisDocument document, IUIServices uiServices) : base(analysis, document, uiServices)
        {
        }

        /// <summary>
        /// Lets the cell QC view pass its own analysis type to the shared base.
        /// </summary>
        protected VMCellCountAnalysisView(AnalysisBase analysis, VMAnalysisDocument document, IUIServices uiServices) : base(analysis, document, uiServices)
        {
        }

        protected override void Update(AnalysisBase analysis)
        {
            Rows.Clear();
            foreach (var dataset in analysis.Datasets.OfType<CellCountDataset>())
            {
                // Only the first data point is shown; a dataset without one still gets a row, with
                // an empty value list.
                var dataPoint = dataset.DataPoints.OfType<CellCountDataset.CellCountDataPoint>().FirstOrDefault();
                // Count and deviation are rounded to whole numbers and confluence to one decimal;
                // the position count is N of the cell density statistic.
                Rows.Add(new VMResultRow
                {
                    Title = dataset.Title,
                    Values = dataPoint == null ? new List<string>() : new List<string>
                    {
                        dataPoint.CountPerCm2.Mean.ToString("0"),
                        dataPoint.CountPerCm2.StdDev.ToString("0"),
                        dataPoint.Confluence.Mean.ToString("0.0"),
                        dataPoint.CountPerCm2.N.ToString()
                    }
                });
            }
        }
    }

    /// <summary>
    /// The cell density of every capture position, for checking the cells before an experiment.
    /// </summary>
    public class VMCellQCAnalysisView : VMCellCountAnalysisView
    {
        public ObservableCollection<VMResultRow> Positions { get; } = new ObservableCollection<VMResultRow>();

        VMResultRow mSelectedPosition;
        public VMResultRow SelectedPosition { get => mSelectedPosition; set => SetProperty(ref mSelectedPosition, value); }

        public VMCellQCAnalysisView(CellQCAnalysis analysis, VMAnalysisDocument document, IUIServices uiServices) : base(analysis, document, uiServices)
        {
        }

        protected override void Update(AnalysisBase analysis)
        {
            // The base fills Rows with the per-treatment summary first, since this view derives
            // from the cell count view.
            base.Update(analysis);
            Positions.Clear();
            foreach (var dataset in analysis.Datasets.OfType<CellCountDataset>())
            {
                // Sorted by well name as text, then by number in well; the number is shown
                // one-based, e.g. NumberInWell 0 in well B3 reads "B3-1".
                foreach (var frameData in dataset.AllFrameData.OfType<CellCountDataset.CellCountFrameData>().OrderBy(f => f.Frame.Position.WellName).ThenBy(f => f.Frame.Position.NumberInWell))
                {
                    Positions.Add(new VMResultRow
                    {
                        Title = dataset.Title + ", well " + frameData.Frame.Position.WellName + "-" + (frameData.Frame.Position.NumberInWell + 1),
                        Values = new List<string>
                        {
                            frameData.CountPerCm2.ToString("0"),
                            frameData.Confluence.ToString("0.0"),
                            frameData.Included ? "Included" : "Excluded"
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Mean cell morphology per treatment, one row per feature.
    /// </summary>
    public class VMSingleMorphologyAnalysisView : VMAnalysisView
    {
        /// <summary>
        /// A plain list that raises no change events; Update rewrites it in place.
        /// </summary>
        public List<string> Columns { get; } = new List<string>();

        public ObservableCollection<VMResultRow> Rows { get; } = new ObservableCollection<VMResultRow>();

        public VMSingleMorphologyAnalysisView(SingleMorphologyAnalysis analysis, VMAnalysisDocument document, IUIServices uiServices) : base(analysis, document, uiServices)
        {
        }

        protected override void Update(AnalysisBase analysis)
        {
            var datasets = analysis.Datasets.OfType<SingleMorphologyDataset>().ToList();
            // The feature column comes first, then one column per dataset in dataset order,
            // matching the order of each row's values.
            Columns.Clear();
            Columns.Add("Feature");
            Columns.AddRange(datasets.Select(d => d.Title));
            Rows.Clear();
            // Rows follow the static feature list, so each listed feature gets a row even if no
            // dataset has a value for it.
            foreach (var feature in FrameAnalysisData.CellFeatureStatList)
            {
                Rows.Add(new VMResultRow
                {
                    Title = feature.NameAndUnit(),
                    Values = datasets.Select(d =>
                    {
                        var dataPoint = d.DataPoints.OfType<SingleMorphologyDataset.SingleMorphologyDataPoint>().FirstOrDefault();
                        // A missing data point or feature gives an empty cell; means use four
                        // significant digits, e.g. 1234.56 becomes "1235".
                        return dataPoint != null && dataPoint.Features.TryGetValue(feature, out var value) ? value.Mean.ToString("G4") : "";
                    }).ToList()
                });
            }
        }
    }
}
