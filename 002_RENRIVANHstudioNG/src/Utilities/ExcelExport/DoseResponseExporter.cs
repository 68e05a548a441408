/*
 * Builds an Excel workbook with EPPlus from a dose response analysis document. The constructor
 * reads the datasets and the analysis timeline, and it maps each timepoint's Index to its row
 * offset. Export then adds sheets in a fixed order: an info sheet, a dose-response sheet and, when
 * there is more than one timepoint, three time series sheets. After those come three detail sheets
 * per dataset, one for each parameter. All data sheets share one layout: time labels in column 1,
 * three header rows, and data from row 6 down, one row per timepoint. If any step throws, the
 * package file is deleted and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows;
using System.Threading;
using Color = System.Drawing.Color;
using OfficeOpenXml;

using OfficeOpenXml.Drawing;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using RENRIVAN.HstudioNG.Models.Analysis; using RENRIVAN.HstudioNG.Models.Analysis.DoseResponse;
using RENRIVAN.HstudioNG.Models.Experiments; using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.Utilities.ExcelExport
{
    // Exports a dose response analysis to an Excel workbook containing:
    //   - Info tab
    //   - Dose response tab
    //   - Dose response time series tabs
    //   - Per condition and parameter detail tabs
    internal class DoseResponseExporter
    {
        // Params
        ExcelPackage mPackage;

        // Info
        List<Timepoint> mAnalysisTimepoints;
        /// <summary>
        /// Only the analysis datasets that are DoseResponseDataset, in their original order; each
        /// gets a column block on the summary sheets and three detail sheets.
        /// </summary>
        List<DoseResponseDataset> mDatasets;
        /// <summary>
        /// One instance is reused for every generated sheet name, and the current workbook is
        /// passed along with each request.
        /// </summary>
        WorksheetNameValidator mNameValidator;

        // Time keeping
        Timepoint mRefTimepoint;
        /// <summary>
        /// Key is Timepoint.Index, value is that timepoint's position in mAnalysisTimepoints. Data
        /// lands at first data row plus this value. For example, indices 3, 5 and 8 map to 0, 1 and
        /// 2, which gives rows 6, 7 and 8.
        /// </summary>
        Dictionary<int, int> mTimelineIndices;

        // Constructor
        public DoseResponseExporter(AnalysisDocument analysisDocument)
        {
            //Provide values from document
            mAnalysisDocument = analysisDocument;
            // Precondition: Analysis must be a DoseResponseAnalysis. Otherwise the cast yields
            // null, and mAnalysis is dereferenced on the timeline read below.
            mAnalysis = analysisDocument.Analysis as DoseResponseAnalysis;
            // Datasets of any other type are dropped here and appear on no sheet.
            mDatasets = analysisDocument.Analysis.Datasets.OfType<DoseResponseDataset>().ToList();
            // The timeline list is used as is; its order decides what counts as "first" for the
            // reference timepoint.
            mAnalysisTimepoints = mAnalysis.AnalysisTimeline;

            // Dictionary.Add throws ArgumentException if two timepoints share an Index, so Index
            // values must be unique. IndexOf returns the position of the first matching element.
            mTimelineIndices = new Dictionary<int, int>();
            mAnalysisTimepoints.ForEach(t => mTimelineIndices.Add(t.Index, mAnalysisTimepoints.IndexOf(t)));

            // GetReferenceTimepoint reads mAnalysisTimepoints, so it must run after that field is
            // set above.
            mNameValidator = new WorksheetNameValidator();
            mRefTimepoint = GetReferenceTimepoint();

            // Every sheet written by the methods below is added to this one package, which is
            // saved at the end of Export.
            mPackage = ExcelExport.GetExcelPackage();
        }

        // Export to Excel
        public void Export(string filename, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // Initialize progress generator
            var progressGenerator = new ProgressGenerator(progress);

            //Check if we should cancel the task
            cancel.ThrowIfCancellationRequested();

            // Sheets are added to the package in the order of the calls below, which is their tab
            // order in the saved file.
            try
            {
                // Report starting
                progressGenerator.Report(0);
                // Each step gets an IProgress<int> from the generator, with a target value that
                // rises toward 100. None of the tab writers in this class report to it.
                WriteInfoTab(cancel, progressGenerator.ObserveTo(5).NewIntProgress());

                //Check if we should cancel the task
                cancel.ThrowIfCancellationRequested();
                // The dose-response sheet is written even for a single timepoint.
                WriteDoseResponseTab(cancel, progressGenerator.ObserveTo(10).NewIntProgress());

                // The time series sheets need at least two timepoints to draw a line over time.
                if (mAnalysisTimepoints.Count > 1)
                {
                    WriteTimeseriesTab(DoseResponseParameter.CountPerCm2, cancel, progressGenerator.ObserveTo(10).NewIntProgress());
                    WriteTimeseriesTab(DoseResponseParameter.Confluence, cancel, progressGenerator.ObserveTo(20).NewIntProgress());
                    WriteTimeseriesTab(DoseResponseParameter.VolumeUm3, cancel, progressGenerator.ObserveTo(30).NewIntProgress());
                }

                // Zero-based dataset counter, used only for the progress targets below.
                int cn = 0;
                foreach (var ds in mDatasets)
                {
                    // This uses integer division: (cn + 1) / Count is 0 until the last dataset,
                    // where it is 1. With 3 datasets the targets are 40, 40 and 100.
                    WriteParameterDetailsTab(ds, DoseResponseParameter.CountPerCm2, cancel, progressGenerator.ObserveTo(40 + 60 * ((cn + 1) / mDatasets.Count)).NewIntProgress());
                    WriteParameterDetailsTab(ds, DoseResponseParameter.Confluence, cancel, progressGenerator.ObserveTo(40 + 60 * ((cn + 1) / mDatasets.Count)).NewIntProgress());
                    WriteParameterDetailsTab(ds, DoseResponseParameter.VolumeUm3, cancel, progressGenerator.ObserveTo(40 + 60 * ((cn + 1) / mDatasets.Count)).NewIntProgress());
                    cn++;
                }

                //Fin.
                progressGenerator.Report(100);

                // The file is written only after every sheet is built, so a cancellation before
                // this point produces no saved workbook from this call.
                ExcelExport.SaveExcelPackage(filename, mPackage);

                //Fin.
                progressGenerator.Report(100);
            }
            catch (Exception)
            {
                //If we've messed up, clean up excel file.
                try
                {
                    // Any failure inside the try, including an OperationCanceledException from a
                    // cancellation check, ends up here. A failure to delete is swallowed so the
                    // original exception still reaches the caller.
                    mPackage.File.Delete();
                }
                catch { }
                // A bare throw rethrows with the original stack trace.
                throw;
            }
            finally
            {
                //Report done
                progressGenerator.Report(100);
            }
        }

        //Get reference timepoint
        private Timepoint GetReferenceTimepoint()
        {
            // If the timeline is empty, the result stays default(Timepoint).
            Timepoint refTimepoint = default(Timepoint);
            // This takes the first element in list order, not the lowest Index; all elapsed times
            // are measured from it.
            if (mAnalysisTimepoints.Count > 0) refTimepoint = mAnalysisTimepoints[0];
            return refTimepoint;
        }

        // Individually generated tabs
        private void WriteInfoTab(CancellationToken cancel, IProgress<int> progress)
        {
            //Add sheet
            var sheet = mPackage.Workbook.Worksheets.Add("Export info");

            // Set the header
            sheet.Cells[1, 1].Value = "Export info";
            // Only A1 gets size 14; the size-12 range below starts at row 2, so it does not
            // override it.
            sheet.Cells[1, 1].Style.Font.Bold = true;
            sheet.Cells[1, 1].Style.Font.Size = 14;

            // Set the header
            sheet.Cells[3, 1].Value = "Experiment name:";
            sheet.Cells[3, 2].Value = mAnalysis.Experiment.Title;

            sheet.Cells[4, 1].Value = "Result name:";
            sheet.Cells[4, 2].Value = mAnalysisDocument.Name;

            sheet.Cells[5, 1].Value = "Result type:";
            sheet.Cells[5, 2].Value = "Kinetic dose response assay";

            sheet.Cells[6, 1].Value = "Experiment time:";
            // The experiment time is the capture time of the first frame, formatted by the shared
            // helper.
            sheet.Cells[6, 2].Value = ExcelExport.GetDateTimeString(mAnalysis.Experiment.CaptureSummary.FirstFrameCapturedAt);

            sheet.Cells[7, 1].Value = "Export time:";
            // Local machine time at the moment of export.
            sheet.Cells[7, 2].Value = ExcelExport.GetDateTimeString(System.DateTime.Now);

            // Conditions and doses
            sheet.Cells[9, 1].Value = "Conditions & doses:";
            // GetAddress(2, 1, 9, 1) is A2:A9, so every label in column 1 except the title gets
            // size 12.
            sheet.Cells[ExcelCellBase.GetAddress(2, 1, 9, 1)].Style.Font.Size = 12;

            sheet.Cells[9, 2].Value = "Condition";
            sheet.Cells[9, 3].Value = "Dose";

            // A1:A9 makes all labels in column 1 bold, including the title.
            sheet.Cells[ExcelCellBase.GetAddress(1, 1, 9, 1)].Style.Font.Bold = true;
            sheet.Cells[9, 2, 9, 3].Style.Font.Bold = true;

            //Check if we should cancel the task
            cancel.ThrowIfCancellationRequested();

            // Borders
            sheet.Cells[9, 2, 9, 3].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;

            // Condition rows start at row 10, right below the Condition/Dose headers on row 9.
            var row = 10;

            // Conditions
            foreach (var dataset in mDatasets)
            {
                // The first row of each condition holds its title and the control name; its doses
                // follow on the next rows in collection order, not sorted.
                sheet.Cells[row, 2].Value = dataset.Title;
                sheet.Cells[row, 3].Value = dataset.ExperimentalCondition.Condition.Control.Name;

                //Set colors
                ExcelExport.FillCell(sheet, row, 2, row + dataset.ExperimentalCondition.Condition.Doses.Count, 2, dataset.ExperimentalCondition.Condition.Color);

                ExcelExport.FillCell(sheet, row, 3, dataset.ExperimentalCondition.Condition.Control.Color);

                row = row + 1;

                // Dose
                foreach (var dose in dataset.ExperimentalCondition.Condition.Doses)
                {
                    // Left alignment keeps the numeric dose in line with the control name text
                    // above it.
                    sheet.Cells[row, 3].Value = dose.DoseValue;
                    sheet.Cells[row, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
                    ExcelExport.FillCell(sheet, row, 3, dose.Color);

                    row = row + 1;
                }
            }

            // Auto fit the columns
            sheet.Cells.AutoFitColumns();
            // Fixed widths are set after the autofit, so they override it for columns 2 and 3.
            sheet.Column(2).Width = 18;
            sheet.Column(3).Width = 18;
        }

        /// <summary>
        /// Writes one column block per dataset: a control column, then one column per dose in
        /// ascending order. Rows 3 and 4 hold the merged condition and dose titles, row 5 holds the
        /// x values, and rows 6 onward hold the mean cell count per timepoint. Each block also gets
        /// a chart of the last timepoint across doses.
        /// </summary>
        private void WriteDoseResponseTab(CancellationToken cancel, IProgress<int> progress)
        {
            //Add sheet
            var sheet = mPackage.Workbook.Worksheets.Add("Dose-response graphs");

            // Set the header
            ExcelExport.WriteWorksheetHeader(sheet, "Dose-response graphs", 1, 1, 6);

            //Check if we should cancel the task
            cancel.ThrowIfCancellationRequested();

            // Set the excel row and column positions
            var row = 6;
            var colTimeFirst = 2;
            var colFirstData = 2;
            var colLastData = colFirstData + mDatasets.Count - 1;

            // Create headers
            sheet.Cells[row - 1, colTimeFirst - 1].Value = "Timepoint";
            // The time label header sits in column 1, on row 5, level with the dose value headers.
            sheet.Cells[row - 1, colTimeFirst - 1].Style.Font.Bold = true;
            // Time
            var timeRow = row;
            foreach (var timepoint in mAnalysisTimepoints.OrderBy(tp => tp.Index).ToList())
            {
                // Labels are written in ascending Index order, starting at row 6, as time elapsed
                // since the reference timepoint.
                sheet.Cells[timeRow, colTimeFirst - 1].Value = Utils.PassedTimeStringHrsMin(timepoint.Time - mRefTimepoint.Time);
                timeRow++;
            }

            // Write datasets
            foreach (var ds in mDatasets)
            {
                // Get condition
                var dsCondition = ds.ExperimentalCondition.Condition;

                // A block spans Doses.Count + 1 columns. For example, a first block at column 2
                // with 3 doses covers columns 2 to 5, and the next block starts at column 6.
                colLastData = colFirstData + dsCondition.Doses.Count;

                //Condition name
                sheet.Cells[row - 3, colFirstData].Value = "Condition: " + dsCondition.Title;
                // Row 3 is merged across the whole block so the condition title is centered above
                // it.
                sheet.Cells[ExcelCellBase.GetAddress(row - 3, colFirstData, row - 3, colLastData)].Merge = true;
                sheet.Cells[ExcelCellBase.GetAddress(row - 3, colFirstData, row - 3, colLastData)].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                // Row styles apply to the entire sheet row, so setting them again for each dataset
                // has the same effect.
                sheet.Row(row - 3).Style.Font.Size = 13;

                //Doses
                if (dsCondition.Unit == null) 
                {
                    // With a null unit the title is plain "Doses"; an empty unit also gives no
                    // brackets.
                    sheet.Cells[row - 2, colFirstData].Value = "Doses";
                }
                else
                {
                    sheet.Cells[row - 2, colFirstData].Value = "Doses" + (dsCondition.Unit.Length > 0 ? " [" + dsCondition.Unit + "]" : "");
                }
                sheet.Cells[ExcelCellBase.GetAddress(row - 2, colFirstData, row - 2, colLastData)].Merge = true;
                sheet.Cells[ExcelCellBase.GetAddress(row - 2, colFirstData, row - 2, colLastData)].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                sheet.Row(row - 2).Style.Font.Size = 12;

                // Mode headers
                sheet.Cells[ExcelCellBase.GetAddress(row - 3, colFirstData, row - 2, colLastData)].Style.Font.Bold = true;
                // Set colors
                ExcelExport.FillCell(sheet, row - 3, colFirstData, row - 2, colLastData, ds.ExperimentalCondition.Condition.Color);

                // The position of a dose in this ascending list decides its column, one to the
                // right of the control column.
                var dosesList = new List<Dose>();
                var currColDoseValue = colFirstData + 1;

                foreach (var dose in dsCondition.Doses.OrderBy(d => d.DoseValue))
                {
                    dosesList.Add(dose);

                    sheet.Cells[row - 1, currColDoseValue].Value = dose.DoseValue;
                    sheet.Cells[row - 1, currColDoseValue].Style.Font.Bold = true;

                    // Set colors
                    ExcelExport.FillCell(sheet, row - 1, currColDoseValue, row - 1, currColDoseValue, dose.Color);

                    currColDoseValue = currColDoseValue +1;
                }
                // This value becomes the control column's x value in row 5, and it is also passed
                // to the chart builder.
                var doseZeroApproximation = GetDoseZeroApproximation(dosesList);

                sheet.Cells[row - 1, colFirstData].Value = doseZeroApproximation;
                // The "0" format shows the value rounded to a whole number. For example, a stored
                // 0.005 displays as 0 while the cell keeps the exact value.
                sheet.Cells[row - 1, colFirstData].Style.Numberformat.Format = "0";
                sheet.Cells[row - 1, colFirstData].Style.Font.Bold = true;

                // Set colors
                ExcelExport.FillCell(sheet, row - 1, colFirstData, ds.ExperimentalCondition.Condition.Control.Color);

                // Write data
                var tempRow = row;
                var tempCol = colFirstData;

                // A data point whose Index is missing from the timeline map throws
                // KeyNotFoundException here.
                foreach (DoseResponseDataset.DoseResponseDataPoint dp in ds.DataPoints.OrderBy(d => d.Time.Index))
                {
                    tempRow = row + mTimelineIndices[dp.Time.Index];

                    foreach (var item in dp.DoseResponseValues)
                    {
                        var wellList = item.Key;
                        // On this sheet the control and the doses always write the CountPerCm2
                        // mean, whatever the parameter.
                        if (wellList is Control)
                        {
                            tempCol = colFirstData;

                            ExcelExport.WriteCellValueScientific(sheet, tempRow, tempCol, item.Value.CountPerCm2.Mean);
                        }
                        else if (wellList is Dose)
                        {
                            // Doses are matched by exact DoseValue equality, not by reference. A
                            // dose missing from the list gets index -1 and is skipped.
                            var currentDoseIndex = dosesList.FindIndex(d => d.DoseValue == (wellList as Dose).DoseValue);
                            if (currentDoseIndex > -1)
                            {
                                tempCol = colFirstData + currentDoseIndex + 1;

                                ExcelExport.WriteCellValueScientific(sheet, tempRow, tempCol, item.Value.CountPerCm2.Mean);
                            }
                        }
                    }
                }
                // This takes the data point with the highest Index. Last() throws
                // InvalidOperationException if the dataset has no data points.
                var lastTimeStampMixedIndexResults = ds.DataPoints.OrderBy(d => d.Time.Index).ToList().Last() as DoseResponseDataset.DoseResponseDataPoint;
                // The chart plots this row, the last timepoint present in this dataset.
                tempRow = row + mTimelineIndices[lastTimeStampMixedIndexResults.Time.Index];

                // Polynom chart 
                var xOffset = 10;
                var yOffset = 10;

                var polynomTitle = "Dose-Response for " + dsCondition.Title;
                var polynomYTitle = "Cell count [#]";
                var polynomXTitle = "Dose" + (!string.IsNullOrEmpty(dsCondition.Unit) ? " [" + dsCondition.Unit + "]" : "");

                // The chart builder gets a 340 by 340 size and the approximated zero dose along
                // with the titles.
                var polynomChart = ExcelExport.GetDoseResponseLineChart(sheet, polynomTitle, polynomYTitle, polynomXTitle, 340,340,doseZeroApproximation);

                // Add the series
                var polynomSeries = (ExcelLineChartSerie)polynomChart.Series.Add(ExcelCellBase.GetAddress(tempRow, colFirstData, tempRow, colLastData), ExcelCellBase.GetAddress(row - 1, colFirstData, row - 1, colLastData));
                polynomSeries.Border.Width = 2;
                polynomSeries.Border.Fill.Style = eFillStyle.SolidFill;

                // Colors
                ExcelExport.ColorSeries(polynomSeries, ds.ExperimentalCondition.Condition.Color);

                // The series name is the time label cell of the last timeline row in column 1.
                polynomSeries.HeaderAddress = sheet.Cells[row + mAnalysisTimepoints.Count - 1, 1];

                // Set chart position
                polynomChart.SetPosition(row + mAnalysisTimepoints.Count - 1, yOffset, colFirstData - 1, xOffset);

                // Setup column offset
                colFirstData = colLastData + 1;
            }

            // Set freeze panes
            sheet.View.FreezePanes(6, 2);
            sheet.Cells.AutoFitColumns();
        }

        /// <summary>
        /// Uses the same block layout as the dose-response sheet, but shows the mean of one
        /// parameter for every timepoint. Each block gets a time series chart with one line for the
        /// control and one per dose.
        /// </summary>
        private void WriteTimeseriesTab(DoseResponseParameter parameter, CancellationToken cancel, IProgress<int> progress)
        {
            
            //Generate worksheet
            string name = mNameValidator.ValidateWorksheetName(mPackage.Workbook, "", GetParameterName(parameter), " time series");
            ExcelWorksheet sheet = mPackage.Workbook.Worksheets.Add(name);

            // Set the header
            ExcelExport.WriteWorksheetHeader(sheet, GetParameterName(parameter) + " averages [" + GetParameterUnit(parameter) + "]", 1, 1, 8);

            //Check if we should cancel the task
            cancel.ThrowIfCancellationRequested();

            //Set the excel row and column positions
            var row = 6;
            var colTimeFirst = 2;
            var colFirstData = 2;
            var colLastData = colFirstData + mDatasets.Count - 1;

            // Create headers
            sheet.Cells[row - 1, colTimeFirst - 1].Value = "Timepoint";
            sheet.Cells[row - 1, colTimeFirst - 1].Style.Font.Bold = true;
            // Time
            var timeRow = row;
            foreach (var timepoint in mAnalysisTimepoints.OrderBy(tp => tp.Index).ToList())
            {
                sheet.Cells[timeRow, colTimeFirst - 1].Value = Utils.PassedTimeStringHrsMin(timepoint.Time - mRefTimepoint.Time);
                timeRow++;
            }

            // Write datasets
            foreach (var ds in mDatasets)
            {
                // Get condition
                var dsCondition = ds.ExperimentalCondition.Condition;

                // The block is one control column plus one column per dose, as on the
                // dose-response sheet.
                colLastData = colFirstData + dsCondition.Doses.Count;

                //Condition name
                sheet.Cells[row-3, colFirstData].Value = "Condition: " + dsCondition.Title;
                sheet.Cells[ExcelCellBase.GetAddress(row - 3, colFirstData, row - 3, colLastData)].Merge = true;
                sheet.Cells[ExcelCellBase.GetAddress(row - 3, colFirstData, row - 3, colLastData)].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                sheet.Row(row - 3).Style.Font.Size = 13;
             
                // Doses
                sheet.Cells[row - 2, colFirstData].Value = "Doses";

                sheet.Cells[ExcelCellBase.GetAddress(row - 2, colFirstData, row - 2, colLastData)].Merge = true;
                sheet.Cells[ExcelCellBase.GetAddress(row - 2, colFirstData, row - 2, colLastData)].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                sheet.Row(row - 2).Style.Font.Size = 12;

                // Mode headers
                sheet.Cells[ExcelCellBase.GetAddress(row - 3, colFirstData, row - 2, colLastData)].Style.Font.Bold = true;
                //Set colors
                ExcelExport.FillCell(sheet, row - 3, colFirstData, row - 2, colLastData, ds.ExperimentalCondition.Condition.Color);

                List<Dose> dosesList = new List<Dose>();

                // Polynom chart 
                var polynomChart = ExcelExport.GetTimeseriesLineChart(sheet, "Average '" + GetParameterName(parameter) + "' for " + dsCondition.Title,
                    GetParameterName(parameter) + " [" + GetParameterUnit(parameter) + "]",
                    340, 340);

                // Tick spacing depends on Count + 1: below 6 it is 1, below 12 it is 2, otherwise
                // 4. With 8 timepoints, 9 gives a major unit of 2 and a minor unit of 1.
                polynomChart.XAxis.MajorUnit = mAnalysisTimepoints.Count + 1 < 12 ? (mAnalysisTimepoints.Count + 1 < 6 ? 1 : 2) : 4;
                polynomChart.XAxis.MinorUnit = mAnalysisTimepoints.Count + 1 < 12 ? 1 : 2;

                // Control series: values in the control column over all timeline rows, with x
                // categories from the time labels in column 1 over the same rows.
                var seriesLine = (ExcelLineChartSerie)polynomChart.Series.Add(ExcelCellBase.GetAddress(row, colFirstData, row + mAnalysisTimepoints.Count - 1, colFirstData), ExcelCellBase.GetAddress(row, 1, row + mAnalysisTimepoints.Count - 1, 1));
                seriesLine.Border.Width = 2;
                seriesLine.Marker = eMarkerStyle.Circle;
                seriesLine.Border.Fill.Style = eFillStyle.SolidFill;
                // Colors
                ExcelExport.ColorSeries(seriesLine, dsCondition.Control.Color);

                // The control name that fills this cell is written further down; the series only
                // stores the cell reference.
                seriesLine.HeaderAddress = sheet.Cells[row - 1, colFirstData];

                // Sort and add headers
                var currColDoseValue = colFirstData + 1;

                foreach (Dose dose in dsCondition.Doses.OrderBy(d => d.DoseValue))
                {
                    dosesList.Add(dose);

                    // Set header
                    sheet.Cells[row - 1, currColDoseValue].Value = dose.DoseValue.ToString() + (!string.IsNullOrEmpty(dsCondition.Unit) ? " " + dsCondition.Unit : "");
                    sheet.Cells[row - 1, currColDoseValue].Style.Font.Bold = true;

                    // Set colors
                    ExcelExport.FillCell(sheet, row - 1, currColDoseValue, dose.Color);

                    // Each dose gets its own line, with values from its column over all timeline
                    // rows.
                    var colorSeries = (ExcelLineChartSerie)polynomChart.Series.Add(ExcelCellBase.GetAddress(row, currColDoseValue, row + mAnalysisTimepoints.Count - 1, currColDoseValue), ExcelCellBase.GetAddress(row + mAnalysisTimepoints.Count - 1, 1, row + mAnalysisTimepoints.Count - 1, 1));
                    colorSeries.Border.Width = 2;

                    // Colors
                    ExcelExport.ColorSeries(colorSeries, dose.Color);

                    colorSeries.HeaderAddress = sheet.Cells[row - 1, currColDoseValue];

                    currColDoseValue = currColDoseValue + 1;
                }

                // Add the vehicle control in front
                sheet.Cells[row - 1, colFirstData].Value = dsCondition.Control.Name;
                sheet.Cells[row - 1, colFirstData].Style.Font.Bold = true;
                // Colors
                ExcelExport.FillCell(sheet, row - 1, colFirstData, dsCondition.Control.Color);

                // Write data
                var tempRow = row;
                var tempCol = colFirstData;

                foreach (DoseResponseDataset.DoseResponseDataPoint dp in ds.DataPoints.OrderBy(d => d.Time.Index))
                {
                    tempRow = row + mTimelineIndices[dp.Time.Index];

                    foreach (var item in dp.DoseResponseValues)
                    {
                        var wellList = item.Key;
                        if (wellList is Control)
                        {
                            tempCol = colFirstData;

                            var values = item.Value;
                            // GetParameterMean picks the mean for this sheet's parameter from the
                            // aggregated values of the well list.
                            ExcelExport.WriteCellValueScientific(sheet, tempRow, tempCol, GetParameterMean(values, parameter));
                        }
                        else if (wellList is Dose)
                        {
                            // Doses are matched by exact DoseValue against the sorted list;
                            // unmatched doses are not written.
                            var currentDoseIndex = dosesList.FindIndex(d => d.DoseValue == (wellList as Dose).DoseValue);
                            if (currentDoseIndex > -1)
                            {
                                tempCol = colFirstData + currentDoseIndex + 1;

                                var values = item.Value;
                                ExcelExport.WriteCellValueScientific(sheet, tempRow, tempCol, GetParameterMean(values, parameter));
                            }
                        }
                    }
                }
                // Write data
                var lastTimeStampMixedIndexResults = ds.DataPoints.OrderBy(d => d.Time.Index).ToList().Last() as DoseResponseDataset.DoseResponseDataPoint;

                tempRow = row + lastTimeStampMixedIndexResults.Time.Index - 1;

                // Autofit columns
                sheet.Cells[1, colFirstData, 1, colLastData].AutoFitColumns();
                // The chart is anchored in the row below the last data row, under the block's
                // first column, using zero-based indices.
                polynomChart.SetPosition(row + mAnalysisTimepoints.Count - 1, 10, colFirstData - 1, 10);

                // Set the size to be as large as the chart sheets
                var sizeInPixels = ExcelExport.GetSize(sheet, 1, colFirstData, 1, colLastData);

                // Resize the chart
                polynomChart.SetSize(Math.Max((int)sizeInPixels.Width - 20, 300), 300);

                // Setup column
                colFirstData = colLastData+1;
            }

            // Set freeze panes
            sheet.View.FreezePanes(6, 2);
            sheet.Cells.AutoFitColumns();
        }

        /// <summary>
        /// Writes one sheet for one dataset and one parameter. Groups appear left to right: the
        /// control, then doses in ascending order. Each well gets one column per capture position,
        /// then Mean and Std. dev formula columns and a chart. Each group ends with Mean and Std.
        /// dev columns computed from its wells' Mean columns.
        /// </summary>
        private void WriteParameterDetailsTab(DoseResponseDataset dataset, DoseResponseParameter parameter, CancellationToken cancel, IProgress<int> progress)
        {
            // The requested name is the condition title, " - ", and the parameter name, passed
            // through the shared validator.
            string name = mNameValidator.ValidateWorksheetName(mPackage.Workbook, "", dataset.ExperimentalCondition.Condition.Title, " - " + GetParameterName(parameter));
            var sheet = mPackage.Workbook.Worksheets.Add(name);


            // Set the header
            ExcelExport.WriteWorksheetHeader(sheet, dataset.ExperimentalCondition.Condition.Title + " - " + GetParameterName(parameter) + 
                " [" + GetParameterUnit(parameter) + "] per capture position over time", 1, 1, 12);

            var condition = dataset.ExperimentalCondition.Condition;
            // Maps each well to its frame positions for the analysis timeline; a well may be
            // missing from it.
            var wellsFramePositions = ExcelExport.GetFramePositionsPerWell(dataset, mAnalysisTimepoints);

            //Check if we should cancel the task
            cancel.ThrowIfCancellationRequested();

            // Set the excel row and column positions
            var tempRow = 6;
            var tempCol = 2;

            sheet.Cells[tempRow - 1, tempCol - 1].Value = "Timepoint";

            sheet.Cells[tempRow - 1, tempCol-1].Style.Font.Bold = true;

            // Time
            var timeRow = tempRow;
            foreach (var timepoint in mAnalysisTimepoints.OrderBy(tp => tp.Index).ToList())
            {
                sheet.Cells[timeRow, tempCol-1].Value = Utils.PassedTimeStringHrsMin(timepoint.Time - mRefTimepoint.Time);
                timeRow++;
            }

            // Generate measurement overview by well and capture pos
            var displayLists = new List<Tuple<WellListBase, string>>();

            // The control group is shown only if at least one of its wells has a non-empty list of
            // frame positions.
            bool hasFrames = false;
            foreach (var well in condition.Control.Wells)
            {
                if (wellsFramePositions.ContainsKey(well) && wellsFramePositions[well].Count > 0)
                {
                    hasFrames = true;
                    break;
                }
            }
            //Generate vehicle list
            if (hasFrames)
            {
                displayLists.Add(new Tuple<WellListBase, string>(condition.Control, condition.Control.Name));
            }

            //Generate doselist
            var doses = condition.Doses;
            // Doses are filtered the same way and listed in ascending DoseValue order.
            foreach (var dose in doses.OrderBy(d => d.DoseValue))
            {
                bool has_frames_dose = false;
                foreach (var well in dose.Wells)
                {
                    if (wellsFramePositions.ContainsKey(well) && wellsFramePositions[well].Count > 0)
                    {
                        has_frames_dose = true;
                        break;
                    }
                }
                if (has_frames_dose)
                {
                    // The group label reads like "Dose: 10 µM", without a unit when it is empty.
                    displayLists.Add(new Tuple<WellListBase, string>(dose, "Dose: " + dose.DoseValue.ToString() + (!string.IsNullOrEmpty(condition.Unit) ? " " + condition.Unit : "")));
                }
            }

            // Write data
            var tempColWell = tempCol;
            // Write data
            foreach (var wellItem in displayLists)
            {
                var wellList = wellItem.Item1;
                var wellListTitle = wellItem.Item2;

                // The group's first row and column are kept to format its title row once all its
                // wells are written.
                var wellGroupRow = tempRow;
                var wellListFirstCol = tempColWell;

                // Collects the Mean column of each written well; the group statistics average
                // those cells.
                var indexListForMean = new List<int>();

                // Print group title
                sheet.Cells[tempRow - 3, tempColWell].Value = wellListTitle;

                // If no well in the group is written, this start column is where the group's Mean
                // and Std. dev end up.
                var tempColWell2 = tempColWell;
                foreach (var well in wellList.Wells)
                {
                    // Wells with no entry in the frame map get no columns at all.
                    if (!wellsFramePositions.ContainsKey(well))
                    {
                        continue;
                    }

                    var framePositions = wellsFramePositions[well];
                    tempColWell2 = tempColWell;

                    // Print well title
                    sheet.Cells[tempRow - 2, tempColWell].Value = "Well: " + well.Name;

                    //Generate base timepoint chart
                    ExcelLineChart timepointChart;
                    // The volume title starts with "Average" because GetParameterValue reads
                    // AvgVolumeUm3 for volume.
                    if (parameter == DoseResponseParameter.VolumeUm3)
                    {
                        timepointChart = ExcelExport.GetTimeseriesLineChart(sheet, "Average '" + GetParameterName(parameter) + "' for all capture pos. in Well " + well.Name, 
                                                GetParameterName(parameter) + " [" + GetParameterUnit(parameter) + "]", 260, 260);
                    }
                    else
                    {
                        timepointChart = ExcelExport.GetTimeseriesLineChart(sheet, "'" + GetParameterName(parameter) + "' for all capture pos. in Well " + well.Name, 
                                                GetParameterName(parameter) + " [" + GetParameterUnit(parameter) + "]", 260, 260);
                    }
                    
                    // Unlike the time series sheet, these thresholds use Count itself. With 6
                    // timepoints the major unit is 2.
                    timepointChart.XAxis.MajorUnit = mAnalysisTimepoints.Count < 12 ? (mAnalysisTimepoints.Count < 6 ? 1 : 2) : 4;
                    timepointChart.XAxis.MinorUnit = mAnalysisTimepoints.Count < 12 ? 1 : 2;

                    // Get colors for the frame positions
                    var colors = Utils.GenerateColors(framePositions.Count(), false);
                    var colorsCount = 0;
                    foreach (var framePosition in framePositions)
                    {
                        // Write position titles
                        sheet.Cells[tempRow - 1, tempColWell2].Value = "Pos. " + (framePosition.NumberInWell + 1);

                        foreach (var timepoint in mAnalysisTimepoints.OrderBy(tp => tp.Index).ToList())
                        {
                            // When there is no frame data of this type for a timepoint, the cell
                            // stays empty, and AVERAGE and STDEV.S skip empty cells.
                            var dataValue = ExcelExport.GetFrameData(dataset, timepoint, framePosition) as DoseResponseDataset.DoseResponseFrameData;

                            if (dataValue != null)
                            {
                                timeRow = tempRow + mTimelineIndices[timepoint.Index];
                                // The value is rounded according to the parameter before it is
                                // written (see GetParameterValue).
                                ExcelExport.WriteCellValueDecimals(sheet, timeRow, tempColWell2, GetParameterValue(dataset, dataValue, parameter));
                            }
                        }
                        ExcelExport.FormatHeader4(sheet, tempRow - 1, tempColWell2, tempRow - 1, tempColWell2, colors[colorsCount], false);
                        // Position columns alternate by sheet column number: even columns get
                        // WhiteSmoke and odd columns stay transparent.
                        ExcelExport.FillCell(sheet, tempRow, tempColWell2, tempRow + mAnalysisTimepoints.Count - 1, tempColWell2, tempColWell2 % 2 == 0 ? Color.WhiteSmoke : Color.Transparent);

                        // One line per capture position, over all timeline rows, with x categories
                        // from the time labels in column 1.
                        var colorLine = (ExcelLineChartSerie)timepointChart.Series.Add(ExcelCellBase.GetAddress(tempRow, tempColWell2, tempRow + mAnalysisTimepoints.Count - 1, tempColWell2), ExcelCellBase.GetAddress(tempRow, 1, tempRow + mAnalysisTimepoints.Count - 1, 1));
                        colorLine.Border.Width = 2;

                        // Color series
                        ExcelExport.ColorSeries(colorLine, colors[colorsCount]);

                        colorLine.HeaderAddress = sheet.Cells[tempRow - 1, tempColWell2];

                        // Marker and line style
                        colorLine.Marker = eMarkerStyle.Circle;
                        colorLine.Border.Fill.Style = eFillStyle.SolidFill;

                        tempColWell2 += 1;
                        colorsCount += 1;
                    }

                    // Write the average and stdev
                    indexListForMean.Add(tempColWell2);
                    // Mean goes in column c and Std. dev in c + 1, leaving tempColWell2 at c + 2.
                    sheet.Cells[tempRow - 1, tempColWell2++].Value = "Mean";
                    sheet.Cells[tempRow - 1, tempColWell2++].Value = "Std. dev";

                    // Mean and stdev
                    timeRow = tempRow;
                    foreach (var timepoint in mAnalysisTimepoints.OrderBy(tp => tp.Index).ToList())
                    {
                        // The range runs from the well's first position column to tempColWell2 -
                        // 3, its last position column. With 3 positions in columns 2 to 4, Mean is
                        // column 5, Std. dev is 6, tempColWell2 is 7, and the range is 2 to 4.
                        // IFERROR turns errors into "N/A", for example an average of no numbers or
                        // a sample deviation of fewer than two values.
                        sheet.Cells[timeRow, tempColWell2 - 2].Formula = "IFERROR(AVERAGE(" + ExcelCellBase.GetAddress(timeRow, tempColWell, timeRow, tempColWell2 - 3) + "),\"N/A\")";
                        // In the file format, STDEV.S must be written with the _xlfn. prefix for
                        // Excel to recognize it.
                        sheet.Cells[timeRow, tempColWell2 - 1].Formula = "IFERROR(_xlfn.STDEV.S(" + ExcelCellBase.GetAddress(timeRow, tempColWell, timeRow, tempColWell2 - 3) + "),\"N/A\")";

                        ExcelExport.FormatCellsDecimals(sheet, timeRow, tempColWell2 - 2, timeRow, tempColWell2 - 2);
                        // The standard deviation uses the parameter's decimal count from
                        // GetNoDecimals.
                        ExcelExport.FormatCellsUncertainty(sheet, timeRow, tempColWell2 - 1, timeRow, tempColWell2 - 1, false, GetNoDecimals(parameter));

                        timeRow = timeRow + 1;
                    }

                    // Only the well-title and position-header cells above Mean and Std. dev take
                    // the well list color; the data below them is Gainsboro.
                    ExcelExport.FillCell(sheet, tempRow - 2, tempColWell2 - 2, tempRow - 1, tempColWell2 - 1, wellList.Color);
                    ExcelExport.FillCell(sheet, tempRow, tempColWell2 - 2, tempRow + mAnalysisTimepoints.Count - 1, tempColWell2 - 1, Color.Gainsboro);
                    ExcelExport.FormatHeader3(sheet, tempRow - 2, tempColWell, tempRow - 2, tempColWell2 - 1, wellList.Color, false);

                    // Widen the columns
                    sheet.Cells[ExcelCellBase.GetAddress(1, tempColWell, tempRow + mAnalysisTimepoints.Count - 1, tempColWell2 - 1)].AutoFitColumns();

                    // The chart is anchored just below the last data row, under this well's first
                    // column, using zero-based indices.
                    timepointChart.SetPosition(tempRow + mAnalysisTimepoints.Count - 1, 10, tempColWell - 1, 10);

                    // Set the size to be as large as the chart sheets
                    var sizeInPixels = ExcelExport.GetSize(sheet, 1, tempColWell, 1, tempColWell2 - 1);

                    // Resize the chart
                    timepointChart.SetSize(Math.Max((int)sizeInPixels.Width - 20, 300), 300);

                    // The next well starts right after this well's Std. dev column.
                    tempColWell = tempColWell2;
                }

                // Write the average and stdev for the entire group
                sheet.Cells[tempRow - 1, tempColWell2++].Value = "Mean";
                sheet.Cells[tempRow - 1, tempColWell2++].Value = "Std. dev";

                ExcelExport.FormatHeader4(sheet, tempRow - 1, tempColWell2 - 2, tempRow - 1, tempColWell2 - 1, condition.Color, false);

                // Mean and stdev
                timeRow = tempRow;
                foreach (var timepoint in mAnalysisTimepoints.OrderBy(tp => tp.Index).ToList())
                {
                    // With no Mean column recorded, no formula can be built, so both cells get
                    // literal "N/A" text.
                    if (indexListForMean.Any())
                    {
                        // Averaging the per-well Means weights each well equally, whatever its
                        // position count. For example, well means of 100 (3 positions) and 200 (1
                        // position) give 150, not 125.
                        sheet.Cells[timeRow, tempColWell2 - 2].Formula = "IFERROR(AVERAGE(" + ExcelExport.GetCellIndicesAsExcelText(timeRow, indexListForMean) + "),\"N/A\")";
                        sheet.Cells[timeRow, tempColWell2 - 1].Formula = "IFERROR(_xlfn.STDEV.S(" + ExcelExport.GetCellIndicesAsExcelText(timeRow, indexListForMean) + "),\"N/A\")";

                        ExcelExport.FormatCellsDecimals(sheet, timeRow, tempColWell2 - 2, timeRow, tempColWell2 - 2);
                        ExcelExport.FormatCellsUncertainty(sheet, timeRow, tempColWell2 - 1, timeRow, tempColWell2 - 1, false, GetNoDecimals(parameter));
                    }
                    else
                    {
                        sheet.Cells[timeRow, tempColWell2 - 2].Value = "N/A";
                        sheet.Cells[timeRow, tempColWell2 - 1].Value = "N/A";
                    }

                    timeRow = timeRow + 1;
                }

                // The group title row is styled across every column of the group, from its first
                // well through the group Std. dev.
                ExcelExport.FormatHeader2(sheet, wellGroupRow - 3, wellListFirstCol, wellGroupRow - 3, tempColWell2 - 1, condition.Color, true);
                // This fills the group statistic columns with the condition color from the
                // well-title row down. The next line then recolors the data rows light gray, so
                // only the header cells keep the condition color.
                ExcelExport.FillCell(sheet, wellGroupRow - 2, tempColWell2 - 2, wellGroupRow + mAnalysisTimepoints.Count - 1, tempColWell2 - 1, condition.Color);
                ExcelExport.FillCell(sheet, wellGroupRow, tempColWell2 - 2, wellGroupRow + mAnalysisTimepoints.Count - 1, tempColWell2 - 1, Color.LightGray);

                // The next group starts after this group's Std. dev column.
                tempColWell = tempColWell2;
            }

            // Set freeze panes
            sheet.View.FreezePanes(6, 2);
        }

        /// <summary>
        /// Returns the smallest non-zero dose divided by 100, capped to 0.1 when that is 1 or more.
        /// Doses 0, 0.5 and 5 give 0.005, and doses 200 and 500 give 2, which becomes 0.1. An empty
        /// or all-zero list leaves double.MaxValue, and the cap again returns 0.1.
        /// </summary>
        private double GetDoseZeroApproximation(List<Dose> doses)
        {
            var minDose = double.MaxValue;

            foreach (var dose in doses)
            {
                var dm = dose.DoseValue;
                // Zero doses are skipped so the result is never 0.
                if (dm != 0 && dm < minDose)
                {
                    minDose = dm;
                }
            }

            minDose = minDose/100;
            if (minDose >= 1) minDose = 0.1;

            return minDose;
        }

        // Parameters exported per tab
        private enum DoseResponseParameter
        {
            /// <summary>
            /// Each member selects a name, unit, mean, frame value and decimal count in the switch
            /// helpers below.
            /// </summary>
            CountPerCm2,
            Confluence,
            VolumeUm3
        }

        /// <summary>
        /// The label used in sheet names, headers, chart titles and axis titles; any value outside
        /// the three members gives an empty string.
        /// </summary>
        private string GetParameterName (DoseResponseParameter parameter)
        {
            string parameterName;
            switch (parameter)
            {
                case DoseResponseParameter.CountPerCm2:
                    parameterName = "Cell count";
                    break;
                case DoseResponseParameter.Confluence:
                    parameterName = "Confluence";
                    break;
                case DoseResponseParameter.VolumeUm3:
                    parameterName = "Volume";
                    break;
                default:
                    parameterName = "";
                    break;
            }
            return parameterName;
        }

        /// <summary>
        /// The unit shown in brackets in headers and axis titles, with an empty string for an
        /// unknown value.
        /// </summary>
        private string GetParameterUnit (DoseResponseParameter parameter)
        {
            string parameterUnit;
            switch (parameter)
            {
                case DoseResponseParameter.CountPerCm2:
                    parameterUnit = "#/cm²";
                    break;
                case DoseResponseParameter.Confluence:
                    parameterUnit = "%";
                    break;
                case DoseResponseParameter.VolumeUm3:
                    parameterUnit = "µm³";
                    break;
                default:
                    parameterUnit = "";
                    break;
            }
            return parameterUnit;
        }

        /// <summary>
        /// Reads the mean for one parameter from the aggregated values of a well list at one
        /// timepoint; it feeds the time series sheet cells.
        /// </summary>
        private double GetParameterMean (DoseResponseDataset.DoseResponseValues values, DoseResponseParameter parameter)
        {
            double parameterValue = double.NaN;
            switch (parameter)
            {
                case DoseResponseParameter.CountPerCm2:
                    parameterValue = values.CountPerCm2.Mean;
                    break;
                case DoseResponseParameter.Confluence:
                    parameterValue = values.Confluence.Mean;
                    break;
                case DoseResponseParameter.VolumeUm3:
                    parameterValue = values.VolumeUm3.Mean;
                    break;
                default:
                    parameterValue = 0;
                    break;
            }
            return parameterValue;
        }

        /// <summary>
        /// Per-frame value, rounded to 0 decimals for count and 1 decimal for confluence and
        /// volume. For example, a count of 1234.56 becomes 1235.
        /// </summary>
        private double GetParameterValue(DoseResponseDataset dataset, DoseResponseDataset.DoseResponseFrameData parameterValues, DoseResponseParameter parameter)
        {
            double parameterValue = double.NaN;
            switch (parameter)
            {
                case DoseResponseParameter.CountPerCm2:
                    parameterValue = Math.Round(parameterValues.CountPerCm2,0);
                    break;
                case DoseResponseParameter.Confluence:
                    parameterValue = Math.Round(parameterValues.Confluence,1);
                    break;
                case DoseResponseParameter.VolumeUm3:
                    parameterValue = Math.Round(parameterValues.AvgVolumeUm3,1);
                    break;
                default:
                    parameterValue = 0;
                    break;
            }
            return parameterValue;
        }

        /// <summary>
        /// Decimal counts match the rounding in GetParameterValue and are passed to the standard
        /// deviation formatting on the detail sheets.
        /// </summary>
        private int GetNoDecimals (DoseResponseParameter parameter)
        {
            int noDecimals;
            switch (parameter)
            {
                case DoseResponseParameter.CountPerCm2:
                    noDecimals = 0;
                    break;
                case DoseResponseParameter.Confluence:
                    noDecimals = 1;
                    break;
                case DoseResponseParameter.VolumeUm3:
                    noDecimals = 1;
                    break;
                default:
                    noDecimals = 1;
                    break;
            }
            return noDecimals;
        }

        /// <summary>
        /// Set in the constructor; the info sheet reads the result name from it.
        /// </summary>
        private AnalysisDocument mAnalysisDocument;
        /// <summary>
        /// The constructor's cast result; the timeline and the experiment data on the info sheet
        /// are read through it.
        /// </summary>
        private DoseResponseAnalysis mAnalysis;
    }
}
