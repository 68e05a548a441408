/*
 * Builds an Excel workbook from a finished cell-tracking result using EPPlus. It writes an info
 * sheet, optional per-frame averages, an optional cell family tree drawn as scatter-chart
 * branches, general statistics, one sheet per selected feature, and one sheet per cell family with
 * charts of its features and centroid movement. The constructor fixes the feature list and opens
 * the package. Export then writes the sheets in a fixed order, checks the cancellation token and
 * reports progress between stages, and saves the package. Most writers read per-frame data through
 * mResults.Data, keyed first by a tracked cell's model and then by a frame model. Family sheets
 * come after the shared 'Cell feature graphs' and 'Cell movements' sheets exist, because each
 * family adds its charts there at a slot chosen by its index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio.Functions.DataAnalysis.Tracking;
using RENRIVAN.HstudioNG.Utilities.ExcelExport;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Each instance holds one package, created in the constructor; Export adds every sheet to it
    /// and then saves it.
    /// </summary>
    public class TrackingDataExporter
    {
        private string mName = null;
        private TrackingResult mResults = null;
        /// <summary>
        /// Frames in the order given. This order sets the frame rows and time columns in every
        /// sheet, and the last frame sets the time-axis maximum of the feature charts.
        /// </summary>
        private List<VMTrackFrame> mFrames = null;
        private List<VMTrackedCell> mTrackedCells = null;
        /// <summary>
        /// Features in column order. After the constructor, the list may end with centroid X and Y
        /// entries appended only to feed the movement charts.
        /// </summary>
        private List<CellFeature> mCellFeatures = null;
        /// <summary>
        /// Tree cells chosen for the cell tree sheet. An empty list gives a one-line message
        /// instead of a table and chart.
        /// </summary>
        private List<CellFamilyTreeCell> mCellFamilyTree = null;
        private ExcelPackage mPackage = null;
        private TrackingExportSettings mExportSettings = null;

        /// <summary>
        /// True when centroid X was among the chosen features before the constructor appended
        /// anything. When false, any centroid X column exists only for the movement chart and gets
        /// no feature chart.
        /// </summary>
        private bool mCentroidXExplicitlyAdded = false;
        private bool mCentroidYExplicitlyAdded = false;

        public TrackingDataExporter(string name, TrackingResult results, IEnumerable<VMTrackFrame> frames, List<VMTrackedCell> trackedCells, List<CellFamilyTreeCell> cellFamilyTree,
                                    TrackingExportSettings exportSettings)
        {
            this.mName = name;
            this.mResults = results;
            // ToList takes one snapshot, so the many Count calls and loops below all see the same
            // frames in the same order.
            this.mFrames = frames.ToList();
            this.mTrackedCells = trackedCells;
            this.mExportSettings = exportSettings;

            mCellFeatures = exportSettings.Features;
            // Checked before the append below, so these flags still tell chosen centroids apart
            // from appended ones.
            mCentroidXExplicitlyAdded = mCellFeatures.Contains(CellFeature.CENTROIDXUM);
            mCentroidYExplicitlyAdded = mCellFeatures.Contains(CellFeature.CENTROIDYUM);
            // Movement charts plot the centroid Y column against the centroid X column of each
            // family sheet, so both columns must exist there. They are appended after every chosen
            // feature, which keeps the chosen features in the leading columns.
            if (exportSettings.ExportCellData && exportSettings.ExportCellMovement)
            {
                if (!mCentroidXExplicitlyAdded) mCellFeatures.Add(CellFeature.CENTROIDXUM);
                if (!mCentroidYExplicitlyAdded) mCellFeatures.Add(CellFeature.CENTROIDYUM);
            }

            this.mCellFamilyTree = cellFamilyTree;

            // The package is shared by all writers below and saved once, at the end of Export.
            this.mPackage = ExcelExport.GetExcelPackage();
        }

        /// <summary>
        /// Writes every sheet in a fixed order, then saves. Progress runs 0, 5, 10 and 15, then 15
        /// to 50 over the feature sheets, 50 to 95 over the family sheets, then 95 and 100. A
        /// cancellation throws OperationCanceledException between stages and is handled like any
        /// other failure.
        /// </summary>
        public void Export(string filename, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            var pg = new ProgressGenerator(progress);

            // Checked before any sheet is written, so a token that is already cancelled throws
            // before the package is touched.
            cancel.ThrowIfCancellationRequested();

            try
            {
                pg.Report(0);

                WriteInfoTab();
                cancel.ThrowIfCancellationRequested();

                pg.Report(5);
                if (mExportSettings.ExportAverages)
                {
                    WriteAverageTab();
                }
                cancel.ThrowIfCancellationRequested();

                pg.Report(10);
                if (mExportSettings.ExportCellTree)
                {
                    WriteCellTreeTab();
                }
                

                cancel.ThrowIfCancellationRequested();
                // Written in every export, whatever the settings, after the optional average and
                // tree sheets.
                WriteGeneralStatsTab();
                // Created only when both cell data and movement are enabled. WriteTrackedCellTab
                // reads this sheet only under the same two flags, so a null here is never
                // dereferenced there.
                ExcelWorksheet cellMovementsTab = null;
                if (mExportSettings.ExportCellData && mExportSettings.ExportCellMovement)
                {
                    cellMovementsTab = GetCellMovementsTab();
                }

                ExcelWorksheet cellGraphsTab = null;
                if (mExportSettings.ExportCellData)
                {
                    cellGraphsTab = GetCellGraphsTab();
                }

                pg.Report(15);
                List<string> worksheetNames;
                if (mExportSettings.ExportFeatures)
                {
                    // The adjusted names come back in feature order, so worksheetNames[i] belongs
                    // to mCellFeatures[i].
                    worksheetNames = ExcelXML.AdjustWorksheetNames(this.mCellFeatures.Select(f => CellFeatures.NameAndUnit(f)));
                    for (int i = 0; i < this.mCellFeatures.Count; i++)
                    {
                        WriteFeatureTab(worksheetNames[i], this.mCellFeatures[i]);
                        // The cast applies to the scaled fraction before 15 is added. For 4
                        // features at i = 2: (int)(0.5 * 35) = 17, so 32 is reported. The last
                        // feature reports 41, and 50 comes only from the family loop.
                        pg.Report(15 + (int)(((double)i / (double)this.mCellFeatures.Count()) * 35));
                        cancel.ThrowIfCancellationRequested();
                    }
                }

                if (mExportSettings.ExportCellData && cellGraphsTab != null)
                {
                    // Families are sorted by FamilyNumber. Each family's sheet is named after its
                    // earliest-created cell, and the names keep the same order as the groups.
                    List<IGrouping<int, VMTrackedCell>> trackedCells = mTrackedCells.OrderBy(c => c.FamilyNumber).GroupBy(cell => cell.FamilyNumber).ToList();
                    worksheetNames = ExcelXML.AdjustWorksheetNames(trackedCells.Select(f => f.OrderBy(d => d.Model.InitialFrame.CreateDateTime).First().Name));

                    int i = 0;
                    foreach (var family in trackedCells)
                    {
                        // Within a family, cells are ordered by creation time and then
                        // ChildOrderNumber. The family index i picks its vertical slot in the
                        // shared chart sheets.
                        WriteTrackedCellTab(worksheetNames[i], family.OrderBy(f => f.Model.InitialFrame.CreateDateTime).ThenBy(f => f.Model.ChildOrderNumber).Select(c => c.Model).ToList(), cellGraphsTab, cellMovementsTab, i);
                        // The post-increment uses i before it grows. With 4 families the reports
                        // are 50, 61, 72 and 83, each truncated as a whole.
                        pg.Report((int)(50 + (((double)i++ / (double)trackedCells.Count())) * 45));
                        cancel.ThrowIfCancellationRequested();
                    }
                }

                pg.Report(95);
                ExcelExport.SaveExcelPackage(filename, mPackage);
                pg.Report(100);
            }
            catch (Exception e)
            {
                // Only the message is logged here; the exception itself is rethrown below.
                Console.WriteLine(e.Message);

                try
                {
                    // Deletes the file the package is bound to. Any error from the delete is
                    // swallowed, so the exception rethrown below is still the original one.
                    mPackage.File.Delete();
                }
                catch
                {

                }

                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so a progress display always
                // reaches 100.
                pg.Report(100);
            }
        }

        /// <summary>
        /// Writes the title block, the counts, and a source-frame table from row 13 with one row
        /// per frame in mFrames order.
        /// </summary>
        private void WriteInfoTab()
        {
            var ws = mPackage.Workbook.Worksheets.Add("Info");

            ExcelExport.WriteWorksheetHeader(ws, "Tracking data export", 1, 1, 2);

            ws.Cells[3, 1].Value = "Analysis:";
            ws.Cells[3, 2].Value = mName;
            ws.Cells[4, 1].Value = "Exported at:";
            ws.Cells[4, 2].Value = DateTime.Now.ToString();

            ws.Cells[6, 1].Value = "No. frames:";
            ws.Cells[6, 2].Value = mFrames.Count();
            ws.Cells[7, 1].Value = "No. tracked cell families:";
            // A family is counted as a tracked cell without a parent, so each root counts once.
            ws.Cells[7, 2].Value = mTrackedCells.Where(c => c.Parent == null).Count();
            ws.Cells[8, 1].Value = "No. tracked cells:";
            ws.Cells[8, 2].Value = mTrackedCells.Count();

            // Left-aligns the three counts in B6:B8.
            ws.Cells[ExcelCellBase.GetAddress(6, 2, 8, 2)].Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;

            ExcelExport.WriteWorksheetHeader(ws, "Source Frames", 10, 1, 5);

            ws.Cells[12, 1].Value = "Date and Time:";
            ws.Cells[12, 2].Value = "Experiment";
            ws.Cells[12, 3].Value = "Group";
            ws.Cells[12, 4].Value = "Number";
            ws.Cells[12, 5].Value = "Comment";
            // The two fluorescence columns, F and G, appear only when at least one frame has
            // fluorescence. Frames without it leave those cells empty.
            bool anyFluor = mFrames.Any(f => f.Model.HasFluorescence);
            if (anyFluor)
            {
                ws.Cells[12, 6].Value = "Fls. excitation wavelength (nm)";
                ws.Cells[12, 7].Value = "Fls. exposure time (ms)";
            }

            // The header styling spans 7 columns when fluorescence columns exist, otherwise 5.
            ExcelExport.FormatTableHeader(ws, 12, 1, 12, anyFluor ? 7 : 5, true);

            int row = 13;
            foreach (var frame in mFrames)
            {
                // PassedTimeSeconds becomes a TimeSpan so WriteTime can store it as a time value.
                var ts = TimeSpan.FromSeconds(frame.PassedTimeSeconds);

                ExcelExport.WriteTime(ws, row, 1, ts);

                ws.Cells[row, 2].Value = frame.Group.Project.Name;
                ws.Cells[row, 3].Value = frame.Group.Name;
                ws.Cells[row, 4].Value = frame.Number;
                ws.Cells[row, 5].Value = frame.Comment;
                if (frame.Model.HasFluorescence)
                {
                    ws.Cells[row, 6].Value = frame.Model.Fluorescence.ExcitationWavelength;
                    ws.Cells[row, 7].Value = frame.Model.Fluorescence.ExposureTime;
                }

                row++;
            }

            ws.Cells.AutoFitColumns();
        }

        /// <summary>
        /// Writes one row per frame from row 4. Each row holds the time, the number of tracked
        /// cells with both cell data and stats in that frame, and the mean of each feature over
        /// those cells. A final row of AVERAGE formulas follows.
        /// </summary>
        private void WriteAverageTab()
        {
            var ws = mPackage.Workbook.Worksheets.Add("Averages");

            // The header spans the time column, the count column and one column per feature.
            ExcelExport.WriteWorksheetHeader(ws, "Averages", 1, 1, mCellFeatures.Count() + 2);

            ws.Cells[3, 1].Value = "Time";
            ws.Cells[3, 2].Value = "No. tracked cells";

            // Feature columns start at C, after time in A and count in B.
            int p = 3;
            foreach (CellFeature f in mCellFeatures)
            {
                ws.Cells[3, p++].Value = "Avg. " + CellFeatures.NameAndUnit(f);
            }

            ExcelExport.FormatTableHeader(ws, 3, 1, 3, mCellFeatures.Count() + 2, false);

            int row = 4;
            foreach (var f in mFrames)
            {
                var ts = TimeSpan.FromSeconds(f.PassedTimeSeconds);

                ExcelExport.WriteTime(ws, row, 1, ts);

                List<TrackedCellInFrameData> cells = new List<TrackedCellInFrameData>();
                foreach (var t in mTrackedCells)
                {
                    TrackedCellInFrameData tracked = mResults.Data[t.Model].Points[f.Model];
                    // Cells missing either cell data or stats in this frame are left out of both
                    // the count and the means.
                    if (tracked.Cell != null  && tracked.Stats != null)
                        cells.Add(tracked);
                }

                ws.Cells[row, 2].Value = cells.Count;

                // With no cells, the feature cells stay blank. Average on an empty sequence would
                // throw InvalidOperationException.
                if (cells.Count > 0)
                {
                    p = 3;
                    foreach (var feature in mCellFeatures)
                    {
                        ExcelExport.WriteCellValueDecimals(ws, row, p++, cells.Average(d => d.Cell.Features[feature]));
                    }
                }

                row++;
            }

            // Average over time
            ws.Cells[row, 1].Value = "Average over time:";
            ws.Cells[row, 1, row, 2].Merge = true;
            ws.Cells[row, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            for (int i = 0; i < mCellFeatures.Count(); i++)
            {
                // With 3 frames the data rows are 4 to 6 and this row is 7, so feature 0 gets
                // AVERAGE(C4:C6). Excel's AVERAGE skips blanks, so frames without cells do not
                // pull the result toward zero.
                ws.Cells[row, i + 3].Formula = "AVERAGE(" + ws.Cells[4, i + 3].Address + ":" + ws.Cells[row - 1, i + 3].Address + ")";
            }

            ExcelExport.FormatCellsDecimals(ws, row, 3, row, mCellFeatures.Count() + 2);
            // A medium top border separates the summary row from the frame rows.
            ws.Cells[row, 1, row, mCellFeatures.Count() + 2].Style.Border.Top.Style = ExcelBorderStyle.Medium;

            ws.Cells[ws.Dimension.Address].AutoFitColumns();
            // Freezes rows 1 to 3 and column A.
            ws.View.FreezePanes(4, 2);
        }

        /// <summary>
        /// Writes counts of frames, families, cells, divisions and endings, the mean complete
        /// cell-cycle length, and a table from row 16 of each cell's name and end status.
        /// </summary>
        private void WriteGeneralStatsTab()
        {
            var ws = mPackage.Workbook.Worksheets.Add("General stats");

            ExcelExport.WriteWorksheetHeader(ws, "General stats", 1, 1, 2);

            ws.Cells[3, 1].Value = "No. frames:";
            ws.Cells[3, 2].Value = mFrames.Count();
            ws.Cells[4, 1].Value = "No. tracked cell families:";
            ws.Cells[4, 2].Value = mTrackedCells.Where(c => c.Parent == null).Count();
            ws.Cells[5, 1].Value = "No. tracked cells:";
            ws.Cells[5, 2].Value = mTrackedCells.Count();

            ws.Cells[7, 1].Value = "No. cell divisions:";
            // Every cell with at least one child counts as one division.
            ws.Cells[7, 2].Value = mTrackedCells.Where(c => c.Children.Count() > 0).Count();

            ws.Cells[8, 1].Value = "Avg. cell cycle length:";
            // A complete cycle needs a parent, so the cell began by division, and at least one
            // child, so it ended by one.
            List<TrackedCell> cellCycles = mTrackedCells.Where(c => c.Model.Parent != null && c.Model.Children.Any()).Select(f => f.Model).ToList();
            if (cellCycles.Any())
            {
                // Cycle length is the first child's initial-frame creation time minus the cell's
                // own. For example, two cycles of 20 h and 24 h average to 22 h. These are frame
                // creation times, not PassedTimeSeconds.
                var avg = TimeSpan.FromTicks((long)cellCycles.Select(c => c.Children.First().InitialFrame.CreateDateTime.Ticks - c.InitialFrame.CreateDateTime.Ticks).Average());
                ExcelExport.WriteTime(ws, 8, 2, avg);
                ws.Cells[8, 3].Value = "[hours:mins]";
            }
            else
            {
                ws.Cells[8, 2].Value = "-";
                ws.Cells[8, 3].Value = "(no complete cell cycles exist)";
            }

            ws.Cells[9, 1].Value = "No. complete cell cycles:";
            // Stored as text rather than a number.
            ws.Cells[9, 2].Value = cellCycles.Count().ToString();

            ws.Cells[11, 1].Value = "No. migrations out of frame:";
            // These three counts come from mResults endings. DIVIDES is not counted among them;
            // divisions are counted above from children instead.
            ws.Cells[11, 2].Value = mTrackedCells.Where(c => mResults.Data[c.Model].CellEnding == TrackedCellEnding.MIGRATES_OUT_OF_FRAME).Count();

            ws.Cells[12, 1].Value = "No. disappearances:";
            ws.Cells[12, 2].Value = mTrackedCells.Where(c => mResults.Data[c.Model].CellEnding == TrackedCellEnding.VANISHES).Count();

            ws.Cells[13, 1].Value = "No. stays until end:";
            ws.Cells[13, 2].Value = mTrackedCells.Where(c => mResults.Data[c.Model].CellEnding == TrackedCellEnding.STAYS_UNTIL_END).Count();

            ws.Cells[3, 2, 13, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            ws.Cells[15, 1].Value = "Cell name";
            ws.Cells[15, 2].Value = "End status";

            ExcelExport.FormatTableHeader(ws, 15, 1, 15, 2, true);
            int r = 16;
            // Same order as the feature sheets: by family, then by creation time.
            foreach (var cell in mTrackedCells.OrderBy(c => c.FamilyNumber).ThenBy(c => c.Model.InitialFrame.CreateDateTime).Select(f => f.Model))
            {
                ws.Cells[r, 1].Value = cell.Name;
                SetColorFromCell(ws, r, 1, cell);
                ws.Cells[r, 2].Value = GetEndStatus(mResults.Data[cell].CellEnding);

                r++;
            }

            ws.Cells.AutoFitColumns();
            // Freezes rows 1 to 14, including the table header; no columns are frozen.
            ws.View.FreezePanes(15, 1);
        }

        /// <summary>
        /// Only the header is written here. WriteTrackedCellTab later places each family's feature
        /// charts on this sheet.
        /// </summary>
        private ExcelWorksheet GetCellGraphsTab()
        {
            var graphTab = mPackage.Workbook.Worksheets.Add("Cell feature graphs");
            ExcelExport.WriteWorksheetHeader(graphTab, "Cell feature graphs", 1, 1, 2);
            return graphTab;
        }

        /// <summary>
        /// Only the header is written here. Each family adds its two movement charts and note
        /// later.
        /// </summary>
        private ExcelWorksheet GetCellMovementsTab()
        {
            var tab = mPackage.Workbook.Worksheets.Add("Cell movements");
            ExcelExport.WriteWorksheetHeader(tab, "Cell movements", 1, 1, 2);
            return tab;
        }

        /// <summary>
        /// Writes a time header of distinct tree times from B3, then one row per tree cell from row
        /// 4, and draws each row as one scatter series. Each row holds the cell's Position at its
        /// start and end time columns and the parent's Position at the parent's end column. With
        /// blanks spanned, each series draws a branch from the parent to the cell and down its
        /// lifetime.
        /// </summary>
        private void WriteCellTreeTab()
        {
            var ws = mPackage.Workbook.Worksheets.Add("Cell tree");

            ws.Cells[1, 1].Value = "Cell tree";
            ws.Cells[1, 1].Style.Font.Bold = true;
            ws.Cells[1, 1].Style.Font.Size = 14;

            if (mCellFamilyTree.Count() > 0)
            {
                ws.Cells[3, 1].Value = "Cell name";

                List<TimeSpan> treeTimes = new List<TimeSpan>();
                PopulateTimesAxis(treeTimes, mCellFamilyTree);
                // Sorted ascending so the columns run forward in time and IndexOf below finds each
                // time's column.
                treeTimes = treeTimes.OrderBy(t => t).ToList();

                for (int i = 0; i < treeTimes.Count(); ++i)
                {
                    TimeSpan t = treeTimes[i];
                    ExcelExport.WriteTime(ws, 3, i + 2, t);
                }

                // End status sits one column right of the last time column.
                ws.Cells[3, treeTimes.Count() + 2].Value = "End status";

                ExcelExport.FormatTableHeader(ws, 3, 1, 3, treeTimes.Count() + 2, false);

                // Tree cells in a list (Used for cell tracking graph Y-axis)
                List<CellFamilyTreeCell> treeCellList = new List<CellFamilyTreeCell>();
                PopulateTreeCellList(mCellFamilyTree, treeCellList);

                // Cell tree and chart

                // If there are more than 255 series in the cell tree chart Excel crashes
                // To bypass it, split cells into chunks of 255 and assign it to a new chart sometimes

                int currentRow = 4;
                // Chart 0 keeps the default position set in GetCellTreeChart.
                ExcelScatterChart cellTreeChart = GetCellTreeChart(ws, 0, treeTimes);

                int currentChartChunkSize = 0;
                int currentChartIndex = 1;

                string chartBeginStr = null;
                string chartEndStr = null;

                int yMax = 0;

                // Whole families go into one chart and are never split across charts. Families are
                // taken in FamilyNumber order.
                foreach (var chunk in treeCellList.OrderBy(c => c.TrackedCell.FamilyNumber).GroupBy(cell => cell.TrackedCell.FamilyNumber).ToList())
                {
                    // Check if count of items in this cell-tree family would exceed max number of items in chart
                    // Initialize a new chart
                    if (currentChartChunkSize + chunk.Count() > 255)
                    {
                        // Append to new chart previous name of first element and range of family
                        if (chartBeginStr != null && chartEndStr != null) cellTreeChart.Title.Text = "Cell tree (" + chartBeginStr + " - " + chartEndStr + ")";

                        // For example, with families of 200 and 100 cells, 200 + 100 > 255, so the
                        // second family starts chart 1. The previous chart's title is set just
                        // before. A single family larger than 255 still goes whole into one chart.
                        cellTreeChart = GetCellTreeChart(ws, currentChartIndex, treeTimes);
                        // The zero-based column steps by 14 per chart, so the charts sit side by
                        // side on the same row.
                        cellTreeChart.SetPosition(3, 5, 1 + 14 * currentChartIndex, 5);
                        // The cells axis of the new chart starts at the largest Position charted
                        // so far.
                        cellTreeChart.XAxis.MinValue = yMax;

                        currentChartIndex++;
                        currentChartChunkSize = 0;

                        // The first cell of the family that opens a chart becomes the start of
                        // that chart's title range.
                        chartBeginStr = chunk.First().TrackedCell.Name;
                    }
                    else if (currentChartChunkSize == 0)
                    {
                        chartBeginStr = chunk.First().TrackedCell.Name;
                    }

                    // Within a family, cells are written in order of start age, so earlier
                    // branches get earlier rows.
                    foreach (var c in chunk.OrderBy(c => c.StartFrameAgeTicks))
                    {
                        // Evaluate y-value of current cell start and store it on tracking data tab
                        int y = c.Position;

                        // Tracks the largest Position seen, for the cells-axis minimum of the next
                        // chart.
                        if (y > yMax) yMax = y;

                        ws.Cells[currentRow, 1].Value = c.TrackedCell.Name;
                        SetColorFromCell(ws, currentRow, 1, c.TrackedCell.Model);

                        TimeSpan startTimeSpan = new TimeSpan(c.StartFrameAgeTicks);
                        TimeSpan endTimeSpan = new TimeSpan(c.EndFrameAgeTicks);

                        // Get column in tracking tab corresponding to each timepoint
                        int startTimepointColumn = treeTimes.IndexOf(startTimeSpan);
                        // Both times were gathered from the same tree cells by PopulateTimesAxis,
                        // so IndexOf finds them. Adding 2 maps index 0 to column B.
                        int endTimepointColumn = treeTimes.IndexOf(endTimeSpan);

                        // Write y-value in tracking data tab
                        ws.Cells[currentRow, startTimepointColumn + 2].Value = y;
                        ws.Cells[currentRow, endTimepointColumn + 2].Value = y;

                        // Write x-value in tracking data tab (end of cell-cycle of parent)
                        if (c.Parent != null)
                        {
                            TimeSpan parentEndTimeSpan = new TimeSpan(c.Parent.EndFrameAgeTicks);
                            int parentEndTimepointColumn = treeTimes.IndexOf(parentEndTimeSpan);

                            // Example with times [0 h, 2 h, 3 h, 6 h] in B to E, a parent at
                            // Position 2 ending at 2 h, and a cell at Position 5 from 3 h to 6 h.
                            // The row gets C = 2, D = 5, E = 5, which draws (2, 2 h) to (5, 3 h)
                            // to (5, 6 h).
                            ws.Cells[currentRow, parentEndTimepointColumn + 2].Value = c.Parent.Position;
                        }

                        // Write end status
                        ws.Cells[currentRow, treeTimes.Count() + 2].Value = GetEndStatus(c.CellEnding);

                        // Generate chart for start/end and X-values
                        ExcelScatterChartSerie cellTreeSerie = (ExcelScatterChartSerie)cellTreeChart.Series.Add(ws.Cells[3, 2, 3, treeTimes.Count() + 1].Address, ws.Cells[currentRow, 2, currentRow, treeTimes.Count() + 1].Address);
                        // The series just added takes the time header row as Y values and this row
                        // as X values, so time runs along the chart's Y axis and Position along X.
                        cellTreeSerie.HeaderAddress = ws.Cells[currentRow, 1];
                        cellTreeSerie.Border.Fill.Style = eFillStyle.SolidFill;
                        // The line takes the tracked cell's colour, including its alpha.
                        cellTreeSerie.Border.Fill.Color = System.Drawing.Color.FromArgb(c.TrackedCell.Color.A, c.TrackedCell.Color.R, c.TrackedCell.Color.G, c.TrackedCell.Color.B);

                        // When start and end share a column the series has one point and no line.
                        // A circle marker keeps that point visible.
                        if (startTimepointColumn == endTimepointColumn)
                        {
                            // Mark for cells that doesn't have any parent and last for only one frame
                            cellTreeSerie.Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.Circle;
                            cellTreeSerie.MarkerColor = System.Drawing.Color.FromArgb(c.TrackedCell.Color.A, c.TrackedCell.Color.R, c.TrackedCell.Color.G, c.TrackedCell.Color.B);
                            cellTreeSerie.MarkerLineColor = System.Drawing.Color.FromArgb(c.TrackedCell.Color.A, c.TrackedCell.Color.R, c.TrackedCell.Color.G, c.TrackedCell.Color.B);
                            // Markers and lines get thinner as the whole tree grows: above 400
                            // cells they are 2 / 0.75, above 150 they are 3 / 1.5, otherwise 4 /
                            // 2; the line width is written in whole points (1, 2 and 2).
                            cellTreeSerie.MarkerSize = treeCellList.Count() > 400 ? 2 : ((treeCellList.Count() > 150) ? 3 : 4);
                        }
                        else
                        {
                            cellTreeSerie.Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.None;
                        }

                        // The widths 0.75, 1.5 and 2 round away from zero to 1, 2 and 2.
                        cellTreeSerie.Border.Width = (int)Math.Round(treeCellList.Count() > 400 ? 0.75 : ((treeCellList.Count() > 150) ? 1.5 : 2), MidpointRounding.AwayFromZero);
                        cellTreeSerie.Header = c.TrackedCell.Name;
                        // Counts series in the current chart for the 255 check.
                        currentChartChunkSize++;
                        currentRow++;
                    }

                    // Append to new chart previous name of first element and range of family
                    chartEndStr = chunk.Last().TrackedCell.Name;
                }

                // Append to new chart previous name of first element and range of family
                if (chartBeginStr != null && chartEndStr != null) cellTreeChart.Title.Text = "Cell tree (" + chartBeginStr + " - " + chartEndStr + ")";

                ws.Cells.AutoFitColumns();
                // Freezes rows 1 to 3 and column A of the data table.
                ws.View.FreezePanes(4, 2);
            }
            else
            {
                // Nothing is charted when no tree cells were chosen.
                ws.Cells[3, 1].Value = "No cells selected in the cell tree view";
            }
        }

        /// <summary>
        /// Writes one row per tracked cell and one column per frame from column B, holding that
        /// feature's value in that frame.
        /// </summary>
        private void WriteFeatureTab(string tabName, CellFeature feature)
        {
            ExcelWorksheet ws = mPackage.Workbook.Worksheets.Add(tabName);

            // Header and column names
            ExcelExport.WriteWorksheetHeader(ws, CellFeatures.NameAndUnit(feature), 1, 1, 5);

            ws.Cells[3, 1].Value = "Cell name";

            int p = 2;
            foreach (VMTrackFrame frame in mFrames)
            {
                var passedTime = TimeSpan.FromSeconds(frame.PassedTimeSeconds);
                // Each frame's passed time becomes one column header, in mFrames order.
                ExcelExport.WriteTime(ws, 3, p, passedTime);
                ws.Cells[3, p].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                p++;
            }

            // The header spans the name column plus one column per frame.
            ExcelExport.FormatTableHeader(ws, 3, 1, 3, this.mFrames.Count() + 1, true);

            // Data
            int r = 4;
            foreach (TrackedCell cell in this.mTrackedCells.OrderBy(c => c.FamilyNumber).ThenBy(c => c.Model.InitialFrame.CreateDateTime).Select(f => f.Model))
            {
                ws.Cells[r, 1].Value = cell.Name;
                SetColorFromCell(ws, r, 1, cell);

                p = 2;
                foreach (VMTrackFrame frame in this.mFrames)
                {
                    TrackedCellInFrameData data = this.mResults.Data[cell].Points[frame.Model];
                    // Frames where the cell has no data stay blank, so rows of cells that appear
                    // late or end early have gaps.
                    if (data != null && data.Cell != null)
                    {
                        ExcelExport.WriteCellValueDecimals(ws, r, p, data.Cell.Features[feature]);
                    }
                    p++;
                }

                r++;
            }

            ws.Cells.AutoFitColumns();
            // Freezes the header rows and the name column.
            ws.View.FreezePanes(4, 2);
        }

        /// <summary>
        /// Writes one sheet per family with a block of rows per cell. It adds each cell's series to
        /// the family's feature charts on the graphs sheet and to both movement charts. It then
        /// copies the feature charts onto this sheet. currentGraphsTabRow is the family index and
        /// picks the family's vertical slot in the shared sheets.
        /// </summary>
        private void WriteTrackedCellTab(string tabName, List<TrackedCell> trackedCells, ExcelWorksheet cellGraphsTab, ExcelWorksheet cellMovementTab, int currentGraphsTabRow)
        {
            ExcelWorksheet ws = this.mPackage.Workbook.Worksheets.Add(tabName);

            // Header and column names
            ExcelExport.WriteWorksheetHeader(ws, tabName + " data", 1, 1, 2);
            // The sheet title takes the colour of the family's first cell, the earliest created.
            SetColorFromCell(ws, 1, 1, trackedCells.First());

            ws.Cells[3, 1].Value = "Cell";
            ws.Cells[3, 2].Value = "Time";

            int c = 3;
            foreach (var f in this.mCellFeatures)
            {
                ws.Cells[3, c++].Value = CellFeatures.NameAndUnit(f);
            }

            ws.Cells[3, 3 + this.mCellFeatures.Count()].Value = "Age (s)";
            ws.Cells[3, 4 + this.mCellFeatures.Count()].Value = "Relative pos X (µm)";
            ws.Cells[3, 5 + this.mCellFeatures.Count()].Value = "Relative pos Y (µm)";
            ws.Cells[3, 6 + this.mCellFeatures.Count()].Value = "End status";

            ExcelExport.FormatTableHeader(ws, 3, 1, 3, this.mCellFeatures.Count() + 6, true);


            // Charts for all models in this effector cell family
            int currentRow = 4;
            int r = 4;
            var cellFeatureCharts = new Dictionary<CellFeature, ExcelScatterChart>();
            int i = 0;
            foreach (var feature in this.mCellFeatures)
            {
                // Centroid features appended only for movement get no feature chart. i counts
                // charted features for horizontal placement.
                if (feature != CellFeature.CENTROIDXUM && feature != CellFeature.CENTROIDYUM || feature == CellFeature.CENTROIDXUM && mCentroidXExplicitlyAdded || feature == CellFeature.CENTROIDYUM && mCentroidYExplicitlyAdded)
                {
                    const int width = 500;
                    const int height = 300;
                    ExcelScatterChart chart = GetCellFeatureChart(cellGraphsTab, this.mFrames, trackedCells.First().Name + " family - '" + CellFeatures.NameAndUnit(feature) + "'", CellFeatures.NameAndUnit(feature), width, height);
                    // This two-argument overload places the chart in pixels. Example: family 2,
                    // third chart (i = 2) gives top 50 + 2 * 315 = 680 and left 20 + 2 * 510 =
                    // 1040.
                    chart.SetPosition(50 + (currentGraphsTabRow) * (15+height), 20 + i * (width + 10));
                    cellFeatureCharts.Add(feature, chart);
                    i++;
                }
            }

            ExcelScatterChart cellMovementChart = null;
            ExcelScatterChart autoScaledMovementChart = null;
            if (this.mExportSettings.ExportCellData && this.mExportSettings.ExportCellMovement)
            {
                // The same note goes into A3 each time a family is written.
                cellMovementTab.Cells[3, 1].Value = "The left graphs are scaled to fit the image frame and the right graphs are automatically scaled.";
                const int width = 500;
                const int height = 400;
                cellMovementChart = GetCellMovementChart(cellMovementTab, this.mFrames, trackedCells.First().Name + " family - Movement", width, height, true);
                // Each family takes a 415-pixel band. The fixed-scale chart sits at left 20 and
                // the autoscaled one at left 540.
                cellMovementChart.SetPosition(80 + (currentGraphsTabRow) * (15+height), 20);
                autoScaledMovementChart = GetCellMovementChart(cellMovementTab, this.mFrames, trackedCells.First().Name + " family - Movement", width, height, false);
                autoScaledMovementChart.SetPosition(80 + (currentGraphsTabRow) * (15+height), width + 40);
                i++;
            }

            // Levels and cousin indexes are computed from the first cell in the list. Only that
            // cell and its descendants get entries.
            Dictionary<TrackedCell, Tuple<int, int>> cellCousinNumber = GetCellCousinNumbers(trackedCells.First());

            foreach (TrackedCell cell in trackedCells)
            {
                // One row per frame in which this cell has cell data, in the order Points
                // enumerates its frames.
                List<ModelFrame> modelFrames = this.mResults.Data[cell].Points.Where(kvp => kvp.Value.Cell != null).Select(p => p.Key).ToList();

                ws.Cells[r, 1].Value = cell.Name;
                ws.Cells[r, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                foreach (var frame in modelFrames)
                {
                    // The matching frame is found by GUID to read its passed time.
                    TimeSpan passedTime = TimeSpan.FromSeconds(this.mFrames.SingleOrDefault(f => f.Model.GUID == frame.GUID).PassedTimeSeconds);
                    ExcelExport.WriteTime(ws, r, 2, passedTime);

                    TrackedCellInFrameData data = this.mResults.Data[cell].Points[frame];

                    // The row keeps its time but gets no features or stats. It still falls inside
                    // this cell's series ranges, where it shows as a blank.
                    if (data.Cell == null || data.Stats == null)
                    {
                        r++;
                        continue;
                    }

                    c = 3;
                    foreach (var feature in this.mCellFeatures)
                    {
                        ExcelExport.WriteCellValueDecimals(ws, r, c++, data.Cell.Features[feature]);
                    }

                    ExcelExport.WriteCellValueDecimals(ws, r, 3 + this.mCellFeatures.Count(), data.Stats.AgeSeconds);
                    ExcelExport.WriteCellValueDecimals(ws, r, 4 + this.mCellFeatures.Count(), data.Stats.RelativePositionUm.X);
                    ExcelExport.WriteCellValueDecimals(ws, r, 5 + this.mCellFeatures.Count(), data.Stats.RelativePositionUm.Y);

                    r++;
                }

                // End status goes on the last row of this cell's block.
                ws.Cells[r - 1, 6 + this.mCellFeatures.Count()].Value = GetEndStatus(this.mResults.Data[cell].CellEnding);

                // Write series for each graph for each model in this effector cell family
                int chartedFeatureNumber = 1;
                Tuple<int, int> cellFlock;
                // A cell outside the first cell's tree has no entry. That is only logged here.
                if(!cellCousinNumber.TryGetValue(cell, out cellFlock))
                {
                    Console.WriteLine("Tracking export error - Cell-cousin number for tracking cell " + cell.Name + "(in cell-family " + cell.FamilyNumber + " starting in frame " + cell.InitialFrame.Number + ") is missing from cellFeatureCharts.");
                }

                // Cousins at the same level share the cell's hue and differ in saturation and
                // luminosity.
                System.Drawing.Color lineColor = GetLineColor(cell, cellFlock);

                int centroidXColumn = 0;
                int centroidYColumn = 0;

                if (this.mExportSettings.ExportCellData && this.mExportSettings.ExportCellMovement)
                {
                    // Adding 3 maps feature index 0 to column C, where features begin.
                    centroidXColumn = this.mCellFeatures.IndexOf(CellFeature.CENTROIDXUM) + 3;
                    centroidYColumn = this.mCellFeatures.IndexOf(CellFeature.CENTROIDYUM) + 3;
                }

                foreach (var feature in this.mCellFeatures)
                {
                    if (feature != CellFeature.CENTROIDXUM || mCentroidXExplicitlyAdded)
                    {
                        if (feature != CellFeature.CENTROIDYUM || mCentroidYExplicitlyAdded)
                        {
                            ExcelScatterChart chart;
                            if(!cellFeatureCharts.TryGetValue(feature, out chart))
                            {
                                Console.WriteLine("Tracking export error - Chart for feature '" + CellFeatures.NameAndUnit(feature) + "' is missing from cellFeatureCharts.");
                            }
                            // Y is the feature column and X is the time column 2. Centroid
                            // features added only for the movement charts are always appended last
                            // by the constructor, so charted feature number n sits in column n + 2.
                            var s = (ExcelScatterChartSerie)chart.Series.Add(ws.Cells[currentRow, chartedFeatureNumber + 2, r - 1, chartedFeatureNumber + 2], ws.Cells[currentRow, 2, r - 1, 2]);
                            // The series name is read from this cell's name cell in column A.
                            s.HeaderAddress = ws.Cells[currentRow, 1];
                            s.Border.Fill.Color = lineColor;
                            s.Border.Fill.Style = eFillStyle.SolidFill;
                            s.Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.Circle;
                            s.MarkerColor = lineColor;
                            s.MarkerLineColor = lineColor;
                            s.MarkerSize = 3;

                            chartedFeatureNumber++;
                        }
                    }
                }

                // Generate chart for position movement
                if (this.mExportSettings.ExportCellData && this.mExportSettings.ExportCellMovement)
                {
                    // Y comes from the centroid Y column and X from the centroid X column, over
                    // this cell's rows only.
                    var s = (ExcelScatterChartSerie)cellMovementChart.Series.Add(ws.Cells[currentRow, centroidYColumn, r - 1, centroidYColumn], ws.Cells[currentRow, centroidXColumn, r - 1, centroidXColumn]);
                    s.HeaderAddress = ws.Cells[currentRow, 1];
                    s.Border.Fill.Color = lineColor;
                    s.Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.Circle;
                    s.MarkerColor = lineColor;
                    s.MarkerLineColor = lineColor;
                    s.MarkerSize = 3;

                    var s2 = (ExcelScatterChartSerie)autoScaledMovementChart.Series.Add(ws.Cells[currentRow, centroidYColumn, r - 1, centroidYColumn], ws.Cells[currentRow, centroidXColumn, r - 1, centroidXColumn]);
                    s2.HeaderAddress = ws.Cells[currentRow, 1];
                    s2.Border.Fill.Color = lineColor;
                    s2.Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.Circle;
                    s2.MarkerColor = lineColor;
                    s2.MarkerLineColor = lineColor;
                    s2.MarkerSize = 3;

                    chartedFeatureNumber++;
                }

                // Merges the name cells of the block so the name shows once beside all its frame
                // rows.
                ws.Cells[currentRow, 1, r - 1, 1].Merge = true;

                // The next cell's block starts right after this one.
                currentRow = r;
            }

            // Add charts for the first model in the family
            // Create the same chart in the child tab to allow the user to see the features separated for each child
            int graphIdx = 1;
            // Copies of the feature charts placed on this sheet show the whole family beside its
            // data.
            foreach (var feature in this.mCellFeatures)
            {
                if (feature != CellFeature.CENTROIDXUM || mCentroidXExplicitlyAdded)
                {
                    if (feature != CellFeature.CENTROIDYUM || mCentroidYExplicitlyAdded)
                    {
                        ExcelScatterChart chart = cellFeatureCharts[feature];
                        // Each copy goes in the column after End status (features + 7).
                        AddChartOnThisTab(ws, chart, graphIdx++, this.mCellFeatures.Count() + 7);
                    }
                }
            }

            ws.Column(6 + this.mCellFeatures.Count()).AutoFit();
            // Freezes rows 1 to 3 and columns A and B, so name and time stay visible.
            ws.View.FreezePanes(4, 3);
        }

        /// <summary>
        /// Builds a new chart on ws whose series point to the same ranges as existingChart. Excel
        /// therefore reads the same data for both.
        /// </summary>
        private void AddChartOnThisTab(ExcelWorksheet ws, ExcelScatterChart existingChart, int graphIdx, int lastColumn)
        {
            // The '_thistab' suffix applies only to the drawing name; the visible title is set
            // back to the original on the next line.
            var chart = this.GetCellFeatureChart(ws, this.mFrames, existingChart.Title.Text + "_thistab", existingChart.YAxis.Title.Text, 500, 300);
            chart.Title.Text = existingChart.Title.Text;
            // Zero-based row and column. Example: graphIdx 1 goes to row 2 (the third row),
            // graphIdx 2 to row 18. With 4 features, lastColumn 11 gives zero-based column 10,
            // which is column K.
            chart.SetPosition(2 + (16 * (graphIdx - 1)), 5, lastColumn - 1, 10);
            foreach (ExcelScatterChartSerie serie in existingChart.Series)
            {
                var s = (ExcelScatterChartSerie)chart.Series.Add(serie.Series, serie.XSeries);
                s.HeaderAddress = serie.HeaderAddress;
                var c = serie.Border.Fill.Color;
                // Alpha is forced to 255 so the copied series are opaque.
                System.Drawing.Color color = System.Drawing.Color.FromArgb(255, c.R, c.G, c.B);
                s.Border.Fill.Color = color;

                s.Marker = OfficeOpenXml.Drawing.Chart.eMarkerStyle.Circle;
                s.MarkerColor = color;
                s.MarkerLineColor = color;
                // The marker size is copied; the family series use 3.
                s.MarkerSize = serie.MarkerSize;
            }
        }

        /// <summary>
        /// Builds a line scatter chart with time on X, from 0 to the last frame's passed time, and
        /// the given title on Y.
        /// </summary>
        private ExcelScatterChart GetCellFeatureChart(ExcelWorksheet ws, List<VMTrackFrame> frames, string title, string yAxisTitle, int width, int height)
        {
            // Total Time passed between first and last image to build X axis
            ExcelScatterChart chart = ws.Drawings.AddChart(title, OfficeOpenXml.Drawing.Chart.eChartType.XYScatterLines) as ExcelScatterChart;

            chart.Title.Text = title;
            chart.Title.Font.Size = 13.0f;
            chart.YAxis.Title.Text = yAxisTitle;
            chart.YAxis.Title.Font.Size = 12.0f;
            chart.XAxis.Title.Text = "Time (hh:mm)";
            chart.XAxis.Title.Font.Size = 12.0f;

            TimeSpan totalTime = TimeSpan.FromSeconds(frames.Last().PassedTimeSeconds);

            // X max is expressed in days due to Excel not allowing TimeSpans
            chart.XAxis.MaxValue = (totalTime.TotalHours) / 24;
            chart.XAxis.MinValue = 0;
            chart.XAxis.MinorTickMark = OfficeOpenXml.Drawing.Chart.eAxisTickMark.None;
            chart.XAxis.CrossBetween = OfficeOpenXml.Drawing.Chart.eCrossBetween.Between;
            // Blank cells are spanned, so rows without data do not break a cell's line.
            chart.DisplayBlanksAs = OfficeOpenXml.Drawing.Chart.eDisplayBlanksAs.Span;

            // Widths below 300 pixels are raised to 300; height is used as given.
            chart.SetSize(Math.Max(width, 300), height);

            return chart;
        }

        /// <summary>
        /// Builds a µm-by-µm scatter chart, fixed to 0 to 567 on both axes when fullImageWidth is
        /// true and autoscaled otherwise.
        /// </summary>
        private ExcelScatterChart GetCellMovementChart(ExcelWorksheet ws, List<VMTrackFrame> frames, string title, int width, int height, bool fullImageWidth)
        {
            // The True or False suffix gives the two movement charts of a family distinct drawing
            // names, even though they share a title.
            ExcelScatterChart chart = ws.Drawings.AddChart(title + fullImageWidth.ToString(), OfficeOpenXml.Drawing.Chart.eChartType.XYScatterLines) as ExcelScatterChart;

            chart.Title.Text = title;
            chart.Title.Font.Size = 13.0f;
            chart.YAxis.Title.Text = "μm";
            chart.YAxis.Title.Font.Size = 12.0f;
            chart.XAxis.Title.Text = "μm";
            chart.XAxis.Title.Font.Size = 12.0f;

            if (fullImageWidth)
            {
                chart.YAxis.MinValue = 0;
                chart.XAxis.MaxValue = 567;
                chart.XAxis.MinValue = 0;
                chart.YAxis.MaxValue = 567;
            }

            chart.DisplayBlanksAs = OfficeOpenXml.Drawing.Chart.eDisplayBlanksAs.Span;

            chart.SetSize(Math.Max(width, 300), height);

            return chart;
        }

        /// <summary>
        /// Builds one cell tree chart with time on the Y axis in days. noGraphs makes the drawing
        /// name differ between charts.
        /// </summary>
        private ExcelScatterChart GetCellTreeChart(ExcelWorksheet ws, int noGraphs, List<TimeSpan> times, int chartWidth = 800, int chartHeight = 500)
        {
            // Total Time passed between first and last image to build X axis
            ExcelScatterChart chart = ws.Drawings.AddChart("Cell tree " + noGraphs, OfficeOpenXml.Drawing.Chart.eChartType.XYScatterLines) as ExcelScatterChart;

            chart.Title.Font.Size = 13.0f;
            chart.Title.Text = "Cell tree";
            // The default position is zero-based row 3, column 1. Later charts are moved by the
            // caller.
            chart.SetPosition(3, 5, 1, 5);

            // Major units and X max are expressed in days as Excel dont allow TimeSpans
            if (times.Last().TotalDays > 12)
            {
                // Tick spacing shrinks with the last tree time. For example, 3 days falls in the
                // 0.25-day (6 h) branch, 8 hours in the 30-minute branch, and 20 minutes in the
                // 1-minute branch.
                chart.YAxis.MajorUnit = 1;
            }
            else if (times.Last().TotalDays > 4)
            {
                chart.YAxis.MajorUnit = 0.5;
            }
            else if (times.Last().TotalDays > 1)
            {
                chart.YAxis.MajorUnit = 0.25;
            }
            else if (times.Last().TotalHours > 12)
            {
                chart.YAxis.MajorUnit = 120.0 / 60 / 24; // days
            }
            else if (times.Last().TotalHours > 2)
            {
                chart.YAxis.MajorUnit = 30.0 / 60 / 24; // days
            }
            else if (times.Last().TotalMinutes > 30)
            {
                chart.YAxis.MajorUnit = 6.0 / 60 / 24; // days
            }
            else
            {
                chart.YAxis.MajorUnit = 1.0 / 60 / 24; // days
            }

            // times is sorted by the caller, so Last is the latest time and becomes the axis
            // maximum in days.
            chart.YAxis.MaxValue = times.Last().TotalHours / 24;
            chart.YAxis.MinValue = 0;
            chart.YAxis.MinorTickMark = OfficeOpenXml.Drawing.Chart.eAxisTickMark.None;
            chart.YAxis.CrossBetween = OfficeOpenXml.Drawing.Chart.eCrossBetween.Between;
            chart.YAxis.Title.Text = "Time (hh:mm)";
            chart.YAxis.Title.Font.Size = 12.0f;

            chart.XAxis.Title.Text = "Cells";
            chart.XAxis.Title.Font.Size = 12.0f;

            // Positions are plotted without ticks or labels on the cells axis.
            chart.XAxis.MajorTickMark = OfficeOpenXml.Drawing.Chart.eAxisTickMark.None;
            chart.XAxis.MinorTickMark = OfficeOpenXml.Drawing.Chart.eAxisTickMark.None;
            chart.XAxis.LabelPosition = OfficeOpenXml.Drawing.Chart.eTickLabelPosition.None;

            chart.DisplayBlanksAs = OfficeOpenXml.Drawing.Chart.eDisplayBlanksAs.Span;

            chart.SetSize(Math.Max(chartWidth, 300), chartHeight);

            return chart;
        }

        /// <summary>
        /// Fills the cell at colIdx with the tracked cell's colour. Column 1 of the row gets the
        /// solid pattern and, on dark colours, a white font.
        /// </summary>
        private void SetColorFromCell(ExcelWorksheet ws, int rowIdx, int colIdx, TrackedCell cell)
        {
            ws.Cells[rowIdx, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
            ws.Cells[rowIdx, colIdx].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(cell.Color.A, cell.Color.R, cell.Color.G, cell.Color.B));

            // Weights the channels 0.299, 0.587 and 0.114. Pure blue (0, 0, 255) scores about 29,
            // so its text turns white. Yellow (255, 255, 0) scores about 226 and keeps the default
            // font.
            double contrast = 0.299 * cell.Color.R + 0.587 * cell.Color.G + 0.114 * cell.Color.B;
            if (contrast < 128)
            {
                ws.Cells[rowIdx, 1].Style.Font.Color.SetColor(System.Drawing.Color.White);
            }
        }

        /// <summary>
        /// Adds each distinct start and end time of the tree cells. The result is unsorted; the
        /// caller sorts it.
        /// </summary>
        private void PopulateTimesAxis(List<TimeSpan> times, List<CellFamilyTreeCell> treeCells)
        {
            foreach (var treeCell in treeCells)
            {
                // Populating times axis
                TimeSpan startTimeSpan = new TimeSpan(treeCell.StartFrameAgeTicks);
                TimeSpan endTimeSpan = new TimeSpan(treeCell.EndFrameAgeTicks);

                if (!times.Contains(startTimeSpan)) times.Add(startTimeSpan);
                if (!times.Contains(endTimeSpan)) times.Add(endTimeSpan);
            }
        }

        /// <summary>
        /// Copies the tree cells into a flat list in input order, used for counting and grouping.
        /// </summary>
        private void PopulateTreeCellList(List<CellFamilyTreeCell> treeCells, List<CellFamilyTreeCell> treeCellList)
        {
            foreach (var treeCell in treeCells)
            {
                treeCellList.Add(treeCell);
            }
        }

        /// <summary>
        /// cellCousinNumber holds (cousins at this level, this cell's index among them).
        /// </summary>
        private System.Drawing.Color GetLineColor(TrackedCell trackedCell, Tuple<int, int> cellCousinNumber)
        {
            // Colors
            const double minLuminosity = 60;
            const double maxLuminosity = 190;
            const double minSaturation = 800; // values are times 255, not documented in Excel
            const double maxSaturation = 255; // values are times 255, not documented in Excel

            // Cousins at one tree level share the cell's hue. Luminosity falls linearly from 190
            // for the first cousin to 60 for the last. For example, with 3 cousins, cousinIndex 1 gives
            // 190 - 130 / 2 = 125.
            HSLColor color = new HSLColor(trackedCell.Color);

            int totalFlock = cellCousinNumber.Item1;
            int cousinIndex = cellCousinNumber.Item2;

            // With a single cell at the level, the cell keeps its own colour unchanged.
            if (totalFlock > 1)
            {
                // Saturation moves linearly from 800 for the first cousin to 255 for the last, in
                // steps divided by totalFlock - 1.
                color.Saturation = minSaturation + cousinIndex * (maxSaturation - minSaturation) / (totalFlock - 1);
                color.Luminosity = maxLuminosity - cousinIndex * (maxLuminosity - minLuminosity) / (totalFlock - 1);
            }

            System.Windows.Media.Color mediaColor = color.ToColor();

            // The WPF colour is converted to a System.Drawing colour for EPPlus.
            return System.Drawing.Color.FromArgb(mediaColor.A, mediaColor.R, mediaColor.G, mediaColor.B);
        }

        /// <summary>
        /// Maps each cell of the tree to (cells at its level, its index at that level). Example:
        /// root A, children B and C, and B's children D and E give A (1, 0), B (2, 0), C (2, 1), D
        /// (2, 0), E (2, 1).
        /// </summary>
        private Dictionary<TrackedCell, Tuple<int, int>> GetCellCousinNumbers(TrackedCell firstAnscestor)
        {
            var dictCellCousin = new Dictionary<TrackedCell, Tuple<int, int>>();

            var cellsPerLevel = GetCellsPerLevel(firstAnscestor);
            // The root is level 0. GetCellsPerLevel only returns levels from 1 up, so this key is
            // free.
            cellsPerLevel.Add(0, new List<TrackedCell> { firstAnscestor });

            foreach (KeyValuePair<int, List<TrackedCell>> c in cellsPerLevel.OrderBy(c => c.Key))
            {
                // The count covers every cell at this depth across all branches, not just
                // siblings.
                var totalCousinCount = c.Value.Count();
                var thisCellIdx = 0;
                foreach (TrackedCell cc in c.Value)
                {
                    dictCellCousin.Add(cc, new Tuple<int, int>(totalCousinCount, thisCellIdx));
                    thisCellIdx++;
                }
            }

            return dictCellCousin;
        }

        /// <summary>
        /// Returns the cell's descendants by depth, with 1 for children. Example: A with children B
        /// and C, and B with D and E, gives {1: [B, C], 2: [D, E], 3: []}.
        /// </summary>
        private Dictionary<int, List<TrackedCell>> GetCellsPerLevel(TrackedCell cell)
        {
            var cellsPerLevel = new Dictionary<int, List<TrackedCell>>();
            if (cell.Children.Any())
            {
                cellsPerLevel.Add(1, new List<TrackedCell>());
                cell.Children.ForEach(c => cellsPerLevel[1].Add(c));

                foreach (var c in cell.Children)
                {
                    var levelDictionary = GetCellsPerLevel(c);
                    foreach (var levelDict in levelDictionary)
                    {
                        // A child's level k is level k + 1 from this cell.
                        int level = levelDict.Key + 1;
                        List<TrackedCell> cells = levelDict.Value;
                        
                        if(!cellsPerLevel.ContainsKey(level)) 
                            cellsPerLevel.Add(level, cells);
                        else 
                            cells.ForEach(child => cellsPerLevel[level].Add(child));
                    }
                }               
            }
            else
            {
                // A leaf yields an empty level 1. Callers merge it as an empty deeper level, which
                // adds no cells.
                cellsPerLevel.Add(1, new List<TrackedCell>());
            }

            return cellsPerLevel;
        }

        /// <summary>
        /// Maps an ending to its sheet label; any value not listed gives an empty string.
        /// </summary>
        private string GetEndStatus(TrackedCellEnding ending)
        {
            string r = "";

            switch (ending)
            {
                case TrackedCellEnding.STAYS_UNTIL_END:
                    r = "Stays until end";
                    break;
                case TrackedCellEnding.DIVIDES:
                    r = "Divides";
                    break;
                case TrackedCellEnding.MIGRATES_OUT_OF_FRAME:
                    r = "Migrates out of frame";
                    break;
                case TrackedCellEnding.VANISHES:
                    r = "Disappears";
                    break;
                default:
                    break;
            }

            return r;
        }
    }
}
