/*
 * Turns a dose-response analysis into one page view per experimental condition and exports the
 * whole result to an Excel workbook. Update filters the datasets to those with a condition and
 * removes pages whose title matches no dataset. It then creates pages for new titles and refreshes
 * every page with series built by CreateDataseries. The export asks for a file name and runs the
 * exporter on a background task tied to a job shown in a progress dialog, then reports success or
 * error in a message box. IsBusy is set for the whole export and disables the export command.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MahApps.Metro.IconPacks;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.DoseResponse;
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.Utilities.ExcelExport;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// Dose-response result: one page per condition, and the export of the whole result to Excel.
    /// </summary>
    public class VMDoseResponseAnalysisView : VMAnalysisView
    {
        /// <summary>
        /// Null when the analysis is not a dose-response analysis, which also disables the export
        /// command.
        /// </summary>
        public DoseResponseAnalysis Model => Analysis as DoseResponseAnalysis;

        public ObservableCollection<VMDoseResponseConditionView> Conditions { get; } = new ObservableCollection<VMDoseResponseConditionView>();

        public ICommand ExportCommand => new RelayCommand(async p => await ExportInteractiveAsync(), p => !IsBusy && Model != null,
            "Export", Icons.Icon(PackIconMaterialKind.Export), "Export the result to Excel");

        public VMDoseResponseAnalysisView(DoseResponseAnalysis analysis, VMAnalysisDocument document, IUIServices uiServices) : base(analysis, document, uiServices)
        {
        }

        /// <summary>
        /// Condition pages are kept by title, so a recalculation keeps the selected timepoint.
        /// </summary>
        protected override void Update(AnalysisBase analysis)
        {
            // Datasets without a condition are dropped, because CreateDataseries reads the
            // condition's unit, title and color.
            var datasets = analysis.Datasets.OfType<DoseResponseDataset>().Where(d => d.ExperimentalCondition?.Condition != null).ToList();
            // ToList copies the stale pages before the loop, because removing from Conditions
            // while enumerating it directly would throw.
            foreach (var view in Conditions.Where(c => !datasets.Any(d => d.Title == c.ViewTitle)).ToList())
            {
                // The page is detached as a child view before it leaves the collection.
                RemoveChildView(view);
                Conditions.Remove(view);
            }
            foreach (var dataset in datasets)
            {
                var dataseries = CreateDataseries(dataset);
                // A dataset whose title already has a page reuses it instead of creating a new
                // one.
                var view = Conditions.FirstOrDefault(c => c.ViewTitle == dataset.Title);
                if (view == null)
                {
                    view = new VMDoseResponseConditionView(dataseries, this, mUIServices);
                    Conditions.Add(view);
                    AddChildView(view);
                }
                // New and reused pages alike receive the freshly built series.
                view.Update(dataseries);
            }
            if (Conditions.Any())
            {
                // The first page is selected after every update.
                Conditions.First().Page.IsSelected = true;
            }
        }

        /// <summary>
        /// The series of one condition: per control and dose the values over time, and per
        /// timepoint the cell count over the doses, the control at dose 0.
        /// </summary>
        private DoseResponseDataseries CreateDataseries(DoseResponseDataset dataset)
        {
            // Not null here, because Update keeps only datasets with a condition.
            var condition = dataset.ExperimentalCondition.Condition;
            var result = new DoseResponseDataseries { Condition = new VMCondition(condition) };
            // Origin of every x value is the earliest time on the analysis timeline; with an empty
            // timeline, DefaultIfEmpty keeps Min from throwing and yields the default DateTime.
            var first = Model.AnalysisTimeline.Select(t => t.Time).DefaultIfEmpty().Min();
            // Sorted by timepoint index, so series points and the dictionary are filled in time
            // order.
            var dataPoints = dataset.DataPoints.OfType<DoseResponseDataset.DoseResponseDataPoint>().OrderBy(d => d.Time.Index).ToList();

            foreach (var wellList in dataset.WellLists)
            {
                // A well list is either a Control, titled by its name, or cast to Dose and titled
                // by its value and the condition's unit, e.g. 10 and µM give "10 µM"; any other
                // type makes the cast throw.
                string title = wellList is Control control ? control.Name : ((Dose)wellList).DoseValue + " " + condition.Unit;
                var count = new VMDataseries { Title = title, Color = wellList.Color };
                var confluence = new VMDataseries { Title = title, Color = wellList.Color };
                var volume = new VMDataseries { Title = title, Color = wellList.Color };
                foreach (var dataPoint in dataPoints)
                {
                    // A timepoint without values for this well list adds no point, which leaves a
                    // gap rather than a zero.
                    if (dataPoint.DoseResponseValues.TryGetValue(wellList, out var values))
                    {
                        // X is the time since the origin in ticks, e.g. 2 h later gives 2 ×
                        // 36,000,000,000 = 72,000,000,000.
                        double x = (dataPoint.Time.Time - first).Ticks;
                        count.AddDataPoint(new VMDataseriesDataPoint { XValue = x, YValue = values.CountPerCm2.Mean, Error = values.CountPerCm2.StdDev });
                        confluence.AddDataPoint(new VMDataseriesDataPoint { XValue = x, YValue = values.Confluence.Mean, Error = values.Confluence.StdDev });
                        volume.AddDataPoint(new VMDataseriesDataPoint { XValue = x, YValue = values.VolumeUm3.Mean, Error = values.VolumeUm3.StdDev });
                    }
                }
                // The three lists stay parallel, so the same index holds the same well list in
                // each.
                result.CountDataseriesList.Add(count);
                result.ConfluenceDataseriesList.Add(confluence);
                result.VolumeDataseriesList.Add(volume);
            }

            foreach (var dataPoint in dataPoints)
            {
                var series = new VMDataseries { Title = condition.Title, Color = condition.Color };
                // Controls sort and plot at dose 0, ahead of positive doses.
                foreach (var item in dataPoint.DoseResponseValues.OrderBy(i => i.Key is Dose dose ? dose.DoseValue : 0))
                {
                    series.AddDataPoint(new VMDataseriesDataPoint
                    {
                        XValue = item.Key is Dose dose ? dose.DoseValue : 0,
                        YValue = item.Value.CountPerCm2.Mean,
                        Error = item.Value.CountPerCm2.StdDev
                    });
                }
                // Keyed by timepoint, so a later data point with the same time replaces the
                // earlier series.
                result.DoseResponseDataseriesDictionary[dataPoint.Time] = series;
            }
            return result;
        }

        private async Task ExportInteractiveAsync()
        {
            // The suggested name is the document title plus .xlsx; a null result means the user
            // cancelled.
            var fileName = mUIServices.FileDialogs.ShowSaveDialog("Export dose response", null, Document.Title + ".xlsx",
                new[] { "Excel workbook|*.xlsx" }, ".xlsx", this);
            if (fileName == null)
            {
                return;
            }

            var job = new Job("Exporting", true);
            try
            {
                IsBusy = true;
                // The exporter receives the document's model rather than only this analysis.
                var exporter = new DoseResponseExporter(Document.Model);
                // Export runs on a thread-pool thread with the job's cancellation token and
                // progress reporter, and the job dialog is shown once the task has started.
                job.Task = Task.Run(() => exporter.Export(fileName, job.Cancellation, job.ProgressReport));
                mUIServices.JobDialogs.DialogFor(job, this).Show();
                // Awaiting rethrows a cancellation as OperationCanceledException, which ends
                // quietly; any other exception is logged and shown.
                await job.Task;
                mUIServices.MessageBoxes.Show("Export", "The export has finished successfully.", null, MessageIcon.Information, this);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                App.LogException(e);
                mUIServices.MessageBoxes.Show("Error", "An error occurred during export.", e.Message, MessageIcon.Error, this);
            }
            finally
            {
                // Reset on every outcome, which re-enables the export command.
                IsBusy = false;
            }
        }
    }
}
