/*
 * Writes one line measurement into a new Excel worksheet and saves it. The worksheet holds header
 * facts, a start and end coordinate table, a table with one row per sample, and one or two scatter
 * charts. The constructor takes a package from ExcelExport and keeps the MeasurementData. Export
 * makes a single pass: it reports progress, calls WriteMeasurementTab to lay out cells and charts,
 * and saves through ExcelExport. Every row is ROW_HEADER_INFOS_START plus a running offset, and
 * the chart series point at those same rows, so table and charts must move together. Fluorescence
 * columns and the second chart appear only when both sample lists have the same count.
 */
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Utilities.ExcelExport;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using static RENRIVAN.HstudioNG.UI.Framework.Legacy.FrameViewer3D.FrameViewer3D;

namespace RENRIVAN.HstudioNG.UI.Framework.Legacy.FrameViewer3D
{
    public class FrameViewerMeasurementExporter
    {
        /// <summary>
        /// Row 1 holds the sheet title. Info rows are addressed from row 2 onward, and the first
        /// one written is row 3.
        /// </summary>
        private const int ROW_HEADER_START = 1;
        private const int ROW_HEADER_INFOS_START = 2;

        private string mName;
        private ExcelPackage mPackage;
        private MeasurementData mMeasurementData;

        public FrameViewerMeasurementExporter(MeasurementData measurementData)
        {
            mPackage = ExcelExport.GetExcelPackage();
            mMeasurementData = measurementData;
        }

        /// <summary>
        /// Cancellation is checked once, before any work, so a token cancelled later does not stop
        /// the write. Progress goes to 0 before writing, 95 before saving and 100 in the finally
        /// block, so 100 is reported even when the export fails.
        /// </summary>
        public void Export(string filename, CancellationToken cancel,
                           IProgress<ProgressToken> progress)
        {
            var gen = new ProgressGenerator(progress);

            cancel.ThrowIfCancellationRequested();

            try
            {
                gen.Report(0);

                // Write the measurement tab data and chart
                WriteMeasurementTab();

                // Save the file

                gen.Report(95);

                ExcelExport.SaveExcelPackage(filename, mPackage);
            }
            catch (Exception ex)
            {
                // On failure the message goes to the console. The package's File is then deleted,
                // with any error from that swallowed, and the original exception is rethrown with
                // its stack intact.
                Console.WriteLine(ex.Message);

                // Clean up in case of exception
                try
                {
                    mPackage.File.Delete();
                }
                catch
                {
                    // ignore
                }

                throw;
            }
            finally
            {
                gen.Report(100);
            }
        }

        /// <summary>
        /// Lays the sheet out top to bottom: header and info rows 3 to 7, an optional plot row, the
        /// start and end table, then the profile table with charts beside it. With PlotDistance
        /// set, the coordinate table header lands on row 10 and the profile header on row 14; when
        /// it is NaN, each is one row higher.
        /// </summary>
        private void WriteMeasurementTab()
        {
            var ws = mPackage.Workbook.Worksheets.Add("Measurement data");

            // Basic header
            ExcelExport.WriteWorksheetHeader(ws, "Measurement data export", ROW_HEADER_START, 1, 2);

            ws.Cells[ROW_HEADER_INFOS_START + 1, 1].Value = "Exported at:";
            // Stored as text in local time and the current culture's format, not as an Excel date
            // value.
            ws.Cells[ROW_HEADER_INFOS_START + 1, 2].Value = DateTime.Now.ToString();

            ws.Cells[ROW_HEADER_INFOS_START + 3, 1].Value = "Line length (μm):";
            ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + 3, 2, mMeasurementData.LineLength);

            ws.Cells[ROW_HEADER_INFOS_START + 4, 1].Value = "Line x-distance (μm):";
            ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + 4, 2, mMeasurementData.LineXDistance);

            ws.Cells[ROW_HEADER_INFOS_START + 5, 1].Value = "Line y-distance (μm):";
            ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + 5, 2, mMeasurementData.LineYDistance);

            // Bolds column 1 of rows 3 to 7. Row 4 is left empty as a spacer.
            ExcelExport.FormatBold(ws, ROW_HEADER_INFOS_START + 1, 1, ROW_HEADER_INFOS_START + 5, 1);

            int contentOffset = 6;

            // True also when both lists are empty. When the counts differ, the fluorescence data
            // is left out entirely rather than written in part.
            bool fls = mMeasurementData.FlsLineMeasurements.Count == mMeasurementData.LineMeasurements.Count;

            // NaN means there is no plot measurement. Only a real value adds a row, which moves
            // everything below it down by one.
            if (!double.IsNaN(mMeasurementData.PlotDistance))
            {
                ws.Cells[ROW_HEADER_INFOS_START + contentOffset, 1].Value = "Plot measure (μm)";
                ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset, 2, mMeasurementData.PlotDistance);
                ExcelExport.FormatBold(ws, ROW_HEADER_INFOS_START + contentOffset, 1, ROW_HEADER_INFOS_START + contentOffset, 1);
                contentOffset++;
            }

            // Leaves one blank row before the coordinate table.
            contentOffset++;

            //
            // Table with start end end points
            //
            ws.Cells[ROW_HEADER_INFOS_START + contentOffset, 1].Value = "Frame coordinates";
            ws.Cells[ROW_HEADER_INFOS_START + contentOffset, 2].Value = "X";
            ws.Cells[ROW_HEADER_INFOS_START + contentOffset, 3].Value = "Y";

            ws.Cells[ROW_HEADER_INFOS_START + contentOffset + 1, 1].Value = "Line start (μm)";
            ws.Cells[ROW_HEADER_INFOS_START + contentOffset + 2, 1].Value = "Line end (μm)";

            ExcelExport.FormatBold(ws, ROW_HEADER_INFOS_START + contentOffset + 1, 1, ROW_HEADER_INFOS_START + contentOffset + 2, 1);

            ExcelExport.FormatTableHeader(ws, ROW_HEADER_INFOS_START + contentOffset, 1, ROW_HEADER_INFOS_START + contentOffset, 3);

            ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset + 1, 2, mMeasurementData.LineStart.X);
            ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset + 1, 3, mMeasurementData.LineStart.Y);
            ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset + 2, 2, mMeasurementData.LineEnd.X);
            ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset + 2, 3, mMeasurementData.LineEnd.Y);

            ExcelExport.FormatHorizontalAlignmentCenter(ws, ROW_HEADER_INFOS_START + contentOffset, 2, ROW_HEADER_INFOS_START + contentOffset + 2, 3);

            // Skips the start and end rows plus one blank row, so the profile header sits four
            // rows below the coordinate header.
            contentOffset += 4;

            ws.Cells[ROW_HEADER_INFOS_START + contentOffset, 1].Value = "Distance along line (μm)";
            ws.Cells[ROW_HEADER_INFOS_START + contentOffset, 2].Value = "Frame coord. X (μm)";
            ws.Cells[ROW_HEADER_INFOS_START + contentOffset, 3].Value = "Frame coord. Y (μm)";
            ws.Cells[ROW_HEADER_INFOS_START + contentOffset, 4].Value = "Optical thickness (μm)";

            if (fls)
            {
                ws.Cells[ROW_HEADER_INFOS_START + contentOffset, 5].Value = "Fluorescence intensity";
            }

            ExcelExport.FormatTableHeader(ws, ROW_HEADER_INFOS_START + contentOffset, 1, ROW_HEADER_INFOS_START + contentOffset, 4);

            int row = 0;

            // Samples are spread evenly from start to end, with the first at distance 0 and the
            // last exactly at the line end. Example: 11 samples on a 50 μm line give lastIndex 10
            // and a 5 μm step, so sample 4 sits at 20 μm and at LineStart plus 4 times the
            // per-axis step.
            int lastIndex = mMeasurementData.LineMeasurements.Count - 1;

            double distance = mMeasurementData.LineLength / lastIndex;
            double distanceX = (mMeasurementData.LineEnd.X - mMeasurementData.LineStart.X) / lastIndex;
            double distanceY = (mMeasurementData.LineEnd.Y - mMeasurementData.LineStart.Y) / lastIndex;


            // Table row i holds sample i, and the first data row is the one just below the profile
            // header.
            for (int i = 0; i < mMeasurementData.LineMeasurements.Count; i++)
            {
                ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset + row + 1, 1, row * distance);
                ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset + row + 1, 2, mMeasurementData.LineStart.X + row * distanceX);
                ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset + row + 1, 3, mMeasurementData.LineStart.Y + row * distanceY);
                float otValue = mMeasurementData.LineMeasurements[i];
                ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset + row + 1, 4, otValue);

                if (fls)
                {
                    float flsValue = mMeasurementData.FlsLineMeasurements[i];
                    ExcelExport.WriteCellValueDecimals(ws, ROW_HEADER_INFOS_START + contentOffset + row + 1, 5, flsValue);
                }

                row++;
            }

            //
            // Chart for optical thickness (and fls) data
            //
            ExcelChart otChart = GetMeasurementChart(ws, "Optical thickness (μm)");
            // EPPlus counts rows and columns from zero here, so the chart's top edge is at the
            // first data row. Column index 5 is column F, just right of the five table columns.
            // Both edges get a 5 pixel offset.
            otChart.SetPosition(ROW_HEADER_INFOS_START + contentOffset, 5, 5, 5);

            // The first address gives the Y values (optical thickness, column 4) and the second
            // gives the X values (distance, column 1). Each spans one row per sample, starting at
            // the first data row.
            ExcelScatterChartSerie series = otChart.Series.Add(
                ExcelCellBase.GetAddress(ROW_HEADER_INFOS_START + contentOffset + 1,
                                         4,
                                         ROW_HEADER_INFOS_START + contentOffset + mMeasurementData.LineMeasurements.Count,
                                         4),
                ExcelCellBase.GetAddress(ROW_HEADER_INFOS_START + contentOffset + 1,
                                         1,
                                         ROW_HEADER_INFOS_START + contentOffset + mMeasurementData.LineMeasurements.Count,
                                         1)) as ExcelScatterChartSerie;

            // Width 2, solid fill and no markers draw the profile as a continuous curve.
            series.Border.Width = 2;
            series.Border.Fill.Style = eFillStyle.SolidFill;
            series.Marker = eMarkerStyle.None;

            if (fls)
            {
                ExcelChart flsChart = GetMeasurementChart(ws, "Fluorescence intensity");
                // Placed 16 rows lower, so it stacks under the thickness chart in the same
                // columns.
                flsChart.SetPosition(ROW_HEADER_INFOS_START + contentOffset + 16, 5, 5, 5);

                // The X range uses FlsLineMeasurements.Count, which equals LineMeasurements.Count
                // because fls is true, so both charts share the same distance values.
                ExcelScatterChartSerie flsSeries = flsChart.Series.Add(
                    ExcelCellBase.GetAddress(ROW_HEADER_INFOS_START + contentOffset + 1,
                                             5,
                                             ROW_HEADER_INFOS_START + contentOffset + mMeasurementData.LineMeasurements.Count,
                                             5),
                    ExcelCellBase.GetAddress(ROW_HEADER_INFOS_START + contentOffset + 1,
                                             1,
                                             ROW_HEADER_INFOS_START + contentOffset + mMeasurementData.FlsLineMeasurements.Count,
                                             1)) as ExcelScatterChartSerie;

                flsSeries.Border.Width = 2;
                flsSeries.Border.Fill.Style = eFillStyle.SolidFill;
                flsSeries.Border.Fill.Color = Color.DarkGreen;
                flsSeries.Marker = eMarkerStyle.None;
            }

            // Runs last so that column widths account for every value written above.
            ws.Cells.AutoFitColumns();
        }

        /// <summary>
        /// Builds a scatter-with-lines chart with no series; the caller adds them. The title
        /// doubles as the drawing name, so the two calls pass different parameter names to keep
        /// drawing names distinct within the worksheet.
        /// </summary>
        private ExcelChart GetMeasurementChart(ExcelWorksheet ws, string parameterName)
        {
            string title = parameterName + " profile along line";

            ExcelScatterChart chart = ws.Drawings.AddChart(title, OfficeOpenXml.Drawing.Chart.eChartType.XYScatterLines)
                                                        as ExcelScatterChart;

            chart.Title.Text = title;
            chart.Title.Font.Size = 13;
            chart.XAxis.Title.Text = "Distance along line (μm)";
            chart.XAxis.Title.Font.Size = 12;
            chart.YAxis.Title.Text = parameterName;
            chart.YAxis.Title.Font.Size = 12;
            chart.XAxis.CrossBetween = eCrossBetween.Between;
            // Fixes the distance axis to start at 0, the line start.
            chart.XAxis.MinValue = 0.0;
            chart.XAxis.Crosses = eCrosses.Min;

            chart.SetSize(500, 300);

            // Each chart carries a single series, so the legend is removed.
            chart.Legend.Remove();

            return chart;
        }

        private ExcelChart GetFlsMeasurementChart(ExcelWorksheet ws)
        {
            string title = "Fluorescence intensity profile along line";

            ExcelScatterChart chart = ws.Drawings.AddChart(title, OfficeOpenXml.Drawing.Chart.eChartType.XYScatterLines)
                                                        as ExcelScatterChart;

            chart.Title.Text = title;
            chart.Title.Font.Size = 13;
            chart.XAxis.Title.Text = "Distance along line (μm)";
            chart.XAxis.Title.Font.Size = 12;
            chart.YAxis.Title.Text = "Fluorescence intensity";
            chart.YAxis.Title.Font.Size = 12;
            chart.XAxis.CrossBetween = eCrossBetween.Between;
            chart.XAxis.MinValue = 0.0;
            chart.XAxis.Crosses = eCrosses.Min;

            chart.SetSize(500, 300);

            chart.Legend.Remove();

            return chart;
        }
    }
}
