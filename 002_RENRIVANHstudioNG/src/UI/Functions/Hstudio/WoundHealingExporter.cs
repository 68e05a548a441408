/*
 * Writes wound-healing results to an Excel workbook through EPPlus. Export fills two worksheets in
 * the package created by the constructor, then saves it: "Results" with gap width and covered and
 * free areas per frame plus two line charts, and "Capture info" with capture time, group,
 * experiment and segmentation settings. Both sheets list frames by frame number and show time
 * passed since the earliest frame. On any exception the package's file is deleted and the
 * exception is rethrown.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Utilities;
using RENRIVAN.HstudioNG.Utilities.ExcelExport;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageDatabase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;

using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    class WoundHealingExporter
    {
        ExcelPackage mPackage;

        List<WoundHealingAnalysisFrame> mWoundHealingData;
        public WoundHealingExporter(List<WoundHealingAnalysisFrame> woundHealingData)
        {
            mWoundHealingData = woundHealingData;
            // The package is created once per exporter and Export adds fixed-name worksheets to
            // it, so a second Export on the same instance would add them again.
            mPackage = ExcelExport.GetExcelPackage();
        }

        public void Export(string filename, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var generator = new ProgressGenerator(progress);
            try
            {
                generator.Report(0);
                cancel.ThrowIfCancellationRequested();
                // Each sheet writer reports through its own sub-progress obtained from the
                // generator.
                WriteResult(mWoundHealingData
                                , cancel
                                , generator.ObserveTo(50)
                                             .NewIntProgress());
                WriteSettings(mWoundHealingData
                                , cancel
                                , generator.ObserveTo(50)
                                             .NewIntProgress());

                cancel.ThrowIfCancellationRequested();
                // Saving happens only after both sheets are written and a last cancellation check.
                ExcelExport.SaveExcelPackage(filename, mPackage);
            }
            catch (Exception)
            {
                try
                {
                    // Best-effort removal of the package file; any error while deleting is
                    // swallowed so the original exception is what propagates.
                    mPackage.File.Delete();
                }
                catch
                {
                }
                throw;
            }
            finally
            {
                // Progress reaches 100 on success and on failure.
                generator.Report(100);
            }
        }

        #region private methods

        void WriteResult(List<WoundHealingAnalysisFrame> woundHealingData, CancellationToken cancel, IProgress<int> progress)
        {
            // Header in row 1, columns 1 to 7; data starts at row 2.
            var ws = mPackage.Workbook.Worksheets.Add("Results");

            //header
            ws.Cells[1, 1].Value = "Frame Number";
            ws.Cells[1, 2].Value = "Passed time";
            ws.Cells[1, 3].Value = "Gap width (µm)";
            ws.Cells[1, 4].Value = "Cell-covered area (%)";
            ws.Cells[1, 5].Value = "Cell-covered area (µm²)";
            ws.Cells[1, 6].Value = "Cell-free area (%)";
            ws.Cells[1, 7].Value = "Cell-free area (µm²)";
            ExcelExport.FormatTableHeader(ws, 1, 1, 1, 7, true);

            cancel.ThrowIfCancellationRequested();
            var generator = new ProgressGenerator(progress);
            generator.PrepareTicks(woundHealingData.Count(), 100);

            // get first frame's timestamp
            DateTime firstFrameTime = woundHealingData.Any() ?
                                          woundHealingData.OrderBy(d => d.Frame.CreateDateTime).First().Frame.CreateDateTime
                                          : DateTime.MinValue;

            // sort data as per frame number and write corresponding rows
            int row = 2;
            // The earliest capture time over all frames, with or without a result, is the zero for
            // Passed time, e.g. frames captured at 10:00 and 12:30 get 0 and 2.5 hours; an empty
            // list takes MinValue, which the loop never reads. Rows follow frame number, not
            // capture time.
            foreach (var d in woundHealingData.OrderBy(f => f.Frame.Number))
            {
                cancel.ThrowIfCancellationRequested();
                // A frame without a result leaves its row empty because row is still incremented;
                // e.g. three frames with the middle one unprocessed fill rows 2 and 4 and leave
                // row 3 blank.
                if (d.Frame != null && d.Result != null)
                {
                    // passed time
                    var pTime = (d.Frame.CreateDateTime - firstFrameTime);

                    ws.Cells[row, 1].Value = d.Frame.Number;
                    ws.Cells[row, 2].Value = Utils.PassedTimeStringHrsMin(pTime);
                    // The result values are already rounded by WoundHealingFrameResult; the cast
                    // stores them as integers.
                    ws.Cells[row, 3].Value = (int)d.Result.GapWidthUm;
                    ws.Cells[row, 4].Value = (int)d.Result.CellAreaPerc;
                    ws.Cells[row, 5].Value = (int)d.Result.CellAreaUm2;
                    ws.Cells[row, 6].Value = (int)d.Result.CellFreeAreaPerc;
                    ws.Cells[row, 7].Value = (int)d.Result.CellFreeAreaUm2;
                }
                row++;

                generator.Tick(1);
            }

            // plot
            {
                var chart = ExcelExport.GetTimeseriesLineChart(ws, "Gap width", "Gap width (µm)", 400,300);    //height and width are approximate in "pixel"
                // After the loop row is one past the last data row, so rows 2 to row - 1 cover
                // every frame; e.g. five frames leave row at 7 and give ranges 2 to 6. Gap width
                // in column 3 is plotted against the passed-time text in column 2.
                ExcelLineChartSerie serie = (ExcelLineChartSerie)chart.Series.Add(ExcelCellBase.GetAddress(2, 3, row - 1, 3), ExcelCellBase.GetAddress(2, 2, row - 1, 2));
                serie.Border.Width = 2;
                serie.Marker = eMarkerStyle.Circle;
                serie.Border.Fill.Style = eFillStyle.SolidFill;
                chart.Legend.Remove();
                // Zero-based row 1 and column 7 place the chart beside the seven data columns.
                chart.SetPosition(1, 10, 7, 10);  // row(0-based index), rowOff, col(0-based index), colOff
            }

            {
                var chart = ExcelExport.GetTimeseriesLineChart(ws, "Coverage area", "Coverage area (%)", 400, 300);    //height and width are approximate in "pixel"
                // The coverage chart plots column 4, the cell-covered percentage, on the same x
                // values.
                ExcelLineChartSerie serie = (ExcelLineChartSerie)chart.Series.Add(ExcelCellBase.GetAddress(2, 4, row - 1, 4), ExcelCellBase.GetAddress(2, 2, row - 1, 2));
                serie.Border.Width = 2;
                serie.Marker = eMarkerStyle.Circle;
                serie.Border.Fill.Style = eFillStyle.SolidFill;
                chart.Legend.Remove();
                // Row 18 puts this chart below the gap width chart in the same column.
                chart.SetPosition(18, 10, 7, 10);  // row(0-based index), rowOff, col(0-based index), colOff
            }

            // finalize
            ws.Cells.AutoFitColumns();
            generator.Report(100);
        }

        void WriteSettings(List<WoundHealingAnalysisFrame> woundHealingData, CancellationToken cancel, IProgress<int> progress)
        {
            // Same row layout as "Results", with the header in row 1 over eight columns.
            var ws = mPackage.Workbook.Worksheets.Add("Capture info");

            //header
            ws.Cells[1, 1].Value = "Frame Number";
            ws.Cells[1, 2].Value = "Passed time";
            ws.Cells[1, 3].Value = "CaptureTime";
            ws.Cells[1, 4].Value = "Group";
            ws.Cells[1, 5].Value = "Experiment";
            ws.Cells[1, 6].Value = "Threshold method";
            ws.Cells[1, 7].Value = "Threshold value";
            ws.Cells[1, 8].Value = "Object size";

            ExcelExport.FormatTableHeader(ws, 1, 1, 1, 8, false);

            cancel.ThrowIfCancellationRequested();
            var generator = new ProgressGenerator(progress);
            generator.PrepareTicks(woundHealingData.Count(), 100);

            // get first frame's timestamp
            DateTime firstFrameTime = woundHealingData.Any() ?
                                          woundHealingData.OrderBy(d => d.Frame.CreateDateTime).First().Frame.CreateDateTime
                                          : DateTime.MinValue;

            // sort data as per frame number and write corresponding rows
            int row = 2;
            foreach (var d in woundHealingData.OrderBy(f=>f.Frame.Number))
            {
                cancel.ThrowIfCancellationRequested();
                // Uses the same ordering and the same Result test as WriteResult, so row n on both
                // sheets describes the same frame.
                if (d.Frame != null && d.Result != null)
                {
                    ws.Cells[row, 1].Value = d.Frame.Number;
                    // passed time
                    var pTime = (d.Frame.CreateDateTime - firstFrameTime);
                    ws.Cells[row, 2].Value = Utils.PassedTimeStringHrsMin(pTime);

                    // Formatted with the current culture's default date and time pattern.
                    ws.Cells[row, 3].Value = d.Frame.CreateDateTime.ToString();
                    ws.Cells[row, 4].Value = d.Frame.Group.Name;
                    ws.Cells[row, 5].Value = d.Frame.Group.Project.Name;
                    // Reads SegmentationSettings directly; in WoundHealingAnalysis.ProcessFrame
                    // settings are assigned before a result is computed.
                    ws.Cells[row, 6].Value = d.SegmentationSettings.ThresholdMethod.ToString();
                    ws.Cells[row, 7].Value = d.SegmentationSettings.ThresholdLevel;
                    ws.Cells[row, 8].Value = d.SegmentationSettings.MinObjectSize;
                }

                row++;

                generator.Tick(1);
            }

            // finalize
            ws.Cells.AutoFitColumns();
            generator.Report(100);
        }

        #endregion
    }
}
