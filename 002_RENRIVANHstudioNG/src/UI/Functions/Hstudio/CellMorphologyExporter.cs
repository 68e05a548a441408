/*
 * Builds an Excel workbook of cell morphology results for a set of analysis frames, regions
 * (labels) and cells, using EPPlus. The constructor stores the inputs, drops edge cells from the
 * cell set unless they are wanted, and creates one package that every Write method adds worksheets
 * to. Export writes the sheets in a fixed order: Info, Frame stats, All cells, Region stats and
 * one sheet per region (only when regions exist), Frame info and Region info. It then saves the
 * package. Cancellation is checked between and inside sheets, and each sheet reports its own 0–100
 * progress into a percentage band of the overall export. The two chart methods each build a sheet
 * of box-whisker charts from ranges that their caller supplies.
 */
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Drawing.Chart.ChartEx;
using OfficeOpenXml.Style;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Utilities.ExcelExport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Windows;
using System.IO;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Holds the inputs and the package for one export; the package is created once, so every
    /// worksheet added by the Write methods ends up in the same file.
    /// </summary>
    public class CellMorphologyExporter
    {
        /// <summary>
        /// Analysis name, written only on the Info sheet.
        /// </summary>
        private string mName;
        /// <summary>
        /// Frames give the per-frame rows and are also looked up by GUID to find a cell's frame
        /// colour and pixel scale.
        /// </summary>
        private IEnumerable<VMDataAnalysisFrame> mFrames;
        /// <summary>
        /// Regions; each one gets a row in Region stats and Region info, plus its own cell sheet,
        /// and is matched against cells for the "Region(s)" column.
        /// </summary>
        private IEnumerable<Label> mLabels;
        /// <summary>
        /// Cell set used by Info, Frame stats and All cells; it is already filtered for edge cells
        /// when the constructor finishes.
        /// </summary>
        private IEnumerable<ModelCell> mCells;
        /// <summary>
        /// Features to export; their order sets the order of the feature columns on every sheet.
        /// </summary>
        private List<CellFeature> mCellFeatures;
        /// <summary>
        /// Only used to word the edge-cell note on the Info sheet.
        /// </summary>
        private bool mEdgeCellsIncluded;
        /// <summary>
        /// Workbook being built; Export saves it at the end or tries to delete its file on failure.
        /// </summary>
        private ExcelPackage mPackage;

        public CellMorphologyExporter(string name, IEnumerable<VMDataAnalysisFrame> frames, IEnumerable<Label> labels, IEnumerable<ModelCell> cells, bool edgeCellsIncluded, List<CellFeature> cellFeatures)
        {
            mName = name;
            mFrames = frames;
            mLabels = labels;
            // Where is deferred, so the OnEdge filter runs again each time mCells is enumerated
            // (every Count() and Where below re-scans the source).
            mCells = edgeCellsIncluded ? cells : cells.Where(c => !c.OnEdge);
            mEdgeCellsIncluded = edgeCellsIncluded;
            mCellFeatures = cellFeatures;

            // Creating the package here lets all Write methods share it without passing it around.
            mPackage = ExcelExport.GetExcelPackage();
        }

        /// <summary>
        /// Writes every sheet and saves to filename; the finally block always ends progress at 100,
        /// even on cancellation or error.
        /// </summary>
        public void Export(String filename, CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            // setup progress reporting
            ProgressGenerator prog = new ProgressGenerator(progress);

            try
            {
                // Overall progress bands: Frame stats up to 50, All cells up to 60, Region stats
                // up to 80, region sheets between 70 and 90, Frame info up to 95, Region info up
                // to 100.
                prog.Report(0);

                WriteInfoTab();
                cancel.ThrowIfCancellationRequested();

                WriteFrameStatsTab(cancel, prog.ObserveTo(50).NewIntProgress());
                cancel.ThrowIfCancellationRequested();

                WriteCellList(mCells, false, cancel, prog.ObserveTo(60).NewIntProgress(), "All cells");
                cancel.ThrowIfCancellationRequested();

                // The Region stats sheet is written only when at least one region exists; with
                // none, progress simply jumps to 80.
                if (mLabels.Count() > 0)
                    WriteRegionStatsTab(cancel, prog.ObserveTo(80).NewIntProgress());
                prog.Report(80);

                // Counter used both to number region sheets and to compute each region's progress
                // target.
                int i = 1;
                foreach (Label label in mLabels)
                {
                    // The "R" plus running number keeps region sheet names distinct even when
                    // region names repeat or are cut short; i is incremented here, so it is
                    // already one ahead below.
                    string sheetName = "R" + i++;

                    // Try add name of region as well, as long as total sheet name is less than 32 characters
                    // ... add as much as is available.
                    if (label.Name != null && label.Name.Length > 0)
                    {
                        // remove illegal characters (Excel do not allow ":\/?*[]" in worksheets)
                        string newLabelName = label.Name.RemoveIllegalChars(":\\/?*[]", "");

                        // if the label name would overflow max. length of worksheet name,
                        // ..chop off as much as necesssary to make it fit.
                        if (sheetName.Length + 2 + newLabelName.Length + 1 > 31)
                        {
                            // Room left for the name after the prefix, " (", ".." and ")".
                            // Example: for "R1" this is 31-2-2-2-1 = 24, so a 40-character name
                            // becomes "R1 (" + 24 chars + "..)", exactly 31 characters.
                            int charsAvailable = 31 - sheetName.Length - 2 - "..".Length - 1;
                            // chop off but only if some space is available
                            if (charsAvailable > 0 && charsAvailable <= newLabelName.Length)
                            {
                                // Cut short only when charsAvailable is positive and not beyond
                                // the name; otherwise the sheet keeps the bare "R<n>" name.
                                sheetName += " (" + newLabelName.Substring(0, charsAvailable) + "..)";
                            }
                        }
                        else
                        {
                            // The name fits whole. If stripping illegal characters left it empty,
                            // this gives a name such as "R1 ()".
                            sheetName += " (" + newLabelName + ")";
                        }
                    }

                    cancel.ThrowIfCancellationRequested();
                    // Because i was already incremented, this gives 70 + 20*k/n for the k-th of n
                    // regions. Example: with 4 regions the targets are 75, 80, 85 and 90.
                    int pct = 70 + 20 * (i - 1) / mLabels.Count();
                    // Region sheets list the label's own PopulationInLabel, not the edge-filtered
                    // mCells.
                    WriteRegionCellList(label.PopulationInLabel, label, cancel, prog.ObserveTo(pct).NewIntProgress(), sheetName);

                    prog.Report(pct);
                }
                prog.Report(90);

                // Frame info is written after all region sheets, so it appears near the end of the
                // workbook's tab order.
                WriteFrameInfoTab(cancel, prog.ObserveTo(95).NewIntProgress());
                prog.Report(95);

                if (mLabels.Count() > 0)
                    WriteRegionInfoTab(cancel, prog.ObserveTo(100).NewIntProgress());

                // Saving happens only after every sheet has been written without a cancellation or
                // exception.
                ExcelExport.SaveExcelPackage(filename, mPackage);
                prog.Report(100);
            }
            catch (Exception ex)
            {
                // The message goes to the console, then the method tries to remove the partly
                // written file before rethrowing.
                Console.WriteLine(ex.Message);

                try
                {
                    // Any error while deleting is swallowed by the empty catch, so the rethrow
                    // below still surfaces the original exception.
                    mPackage.File.Delete();
                }
                catch { }

                // A bare throw rethrows the same exception with its stack trace intact, including
                // OperationCanceledException from cancellation.
                throw;
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so observers always see
                // progress finish at 100.
                prog.Report(100);
            }
        }

        /// <summary>
        /// Summary sheet with the analysis name, export time and the counts of frames, regions and
        /// cells; the cell count is taken after edge filtering.
        /// </summary>
        private void WriteInfoTab()
        {
            ExcelWorksheet infoWS = mPackage.Workbook.Worksheets.Add("Info");

            ExcelExport.WriteWorksheetHeader(infoWS, "Cell morphology export", 1, 1, 2);

            infoWS.Cells[3, 1].Value = "Analysis:";
            infoWS.Cells[3, 2].Value = mName;
            infoWS.Cells[4, 1].Value = "Exported at:";
            // DateTime.Now.ToString() is formatted with the current culture, so the text differs
            // between machines.
            infoWS.Cells[4, 2].Value = DateTime.Now.ToString();
            infoWS.Cells[6, 1].Value = "No. frames:";
            infoWS.Cells[6, 2].Value = mFrames.Count();
            infoWS.Cells[7, 1].Value = "No. regions:";
            infoWS.Cells[7, 2].Value = mLabels.Count();
            infoWS.Cells[8, 1].Value = "No. cells*:";
            infoWS.Cells[8, 2].Value = mCells.Count();
            // Row 10 explains the asterisk on "No. cells*" in row 8.
            infoWS.Cells[10, 1].Value = "*Edge cells " + (mEdgeCellsIncluded ? "are" : "are NOT") + " included.";
            infoWS.Cells[10, 1].Style.Font.Italic = true;

            infoWS.Cells.AutoFitColumns();
        }

        /// <summary>
        /// One row per frame from row 5 on: frame info in columns 1–6, cell count and confluence in
        /// 7–8, and the average of each feature over that frame's cells from column 9.
        /// </summary>
        private void WriteFrameStatsTab(CancellationToken cancel, IProgress<int> progress)
        {
            ExcelWorksheet dataWorksheet = mPackage.Workbook.Worksheets.Add("Frame stats");

            ExcelExport.WriteWorksheetHeader(dataWorksheet, "Frame statistics", 1, 1, 3);

            //title frame info
            dataWorksheet.Cells[3, 1].Value = "Frame Info";
            dataWorksheet.Cells[3, 1, 3, 6].Style.Font.Bold = true;
            dataWorksheet.Cells[3, 1, 3, 6].Style.Font.Size = 12;
            dataWorksheet.Cells[3, 1, 3, 6].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid
            dataWorksheet.Cells[4, 1].Value = "Experiment";
            dataWorksheet.Cells[4, 2].Value = "Group";
            dataWorksheet.Cells[4, 3].Value = "Date time";
            dataWorksheet.Cells[4, 4].Value = "Description";
            dataWorksheet.Cells[4, 5].Value = "Frame ID";
            dataWorksheet.Cells[4, 6].Value = "Frame no.";

            //title for frame data
            dataWorksheet.Cells[3, 7].Value = "Frame Data";
            dataWorksheet.Cells[3, 7, 3, 8].Style.Font.Bold = true;
            dataWorksheet.Cells[3, 7, 3, 8].Style.Font.Size = 12;
            dataWorksheet.Cells[3, 7, 3, 8].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid
            dataWorksheet.Cells[4, 7].Value = "No. Cells";
            dataWorksheet.Cells[4, 8].Value = "Confluence (%)";

            // Feature columns start at 9. Example: with 3 features they use columns 9–11, and
            // firstFeatureCol + Count - 1 = 11 is the last one.
            int j = 9;
            int firstFeatureCol = j;

            //title for features
            dataWorksheet.Cells[3, j].Value = "Avg. cell data";
            foreach (CellFeature cellFeature in mCellFeatures)
            {
                // Headers use NameAndUnit, and the averages below are written as stored, without
                // the µm conversion applied on the cell-list and region sheets.
                dataWorksheet.Cells[4, j].Value = CellFeatures.NameAndUnit(cellFeature);

                j++;
            }

            dataWorksheet.Cells[3, firstFeatureCol, 3, firstFeatureCol + mCellFeatures.Count - 1].Style.Font.Bold = true;
            dataWorksheet.Cells[3, firstFeatureCol, 3, firstFeatureCol + mCellFeatures.Count - 1].Style.Font.Size = 12;
            dataWorksheet.Cells[3, firstFeatureCol, 3, firstFeatureCol + mCellFeatures.Count - 1].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid

            cancel.ThrowIfCancellationRequested();

            ProgressGenerator prog = new ProgressGenerator(progress);
            // One Tick per frame is made in the loop below against the count given here.
            prog.PrepareTicks(mFrames.Count(), 100);

            int i = 5;
            foreach (VMDataAnalysisFrame frame in mFrames)
            {
                cancel.ThrowIfCancellationRequested();

                dataWorksheet.Cells[i, 1].Value = frame.Group.Project.Name;
                dataWorksheet.Cells[i, 2].Value = frame.Group.Name;
                dataWorksheet.Cells[i, 3].Value = frame.CreateDateTime.ToString();
                dataWorksheet.Cells[i, 4].Value = frame.Comment;
                dataWorksheet.Cells[i, 5].Value = frame.ID;
                dataWorksheet.Cells[i, 6].Value = frame.Number;
                ExcelExport.FillCell(dataWorksheet, i, 6, i, 6, frame.Color);

                // Cells are matched to the frame by ID. The query is deferred, so Count() and each
                // FeatureAverage call scan mCells again.
                IEnumerable<ModelCell> cellsInFrame = mCells.Where(c => c.Frame.ID == frame.ID);
                dataWorksheet.Cells[i, 7].Value = cellsInFrame.Count();
                // Confluence is taken from the frame's segmentation result, not computed from the
                // exported cells, so edge filtering does not change it.
                ExcelExport.WriteCellValueDecimals(dataWorksheet, i, 8, frame.Model.SegmentationResultConfluency);

                j = firstFeatureCol;

                // A frame with no cells leaves its feature columns empty instead of writing an
                // average of nothing.
                if (cellsInFrame.Count() > 0)
                {
                    foreach (CellFeature cellFeature in mCellFeatures)
                    {
                        ExcelExport.WriteCellValueDecimals(dataWorksheet, i, j, cellsInFrame.FeatureAverage(cellFeature));
                        j++;
                    }
                }

                i++;
                prog.Tick(1);
            }

            dataWorksheet.Cells.AutoFitColumns();

            // Rows 1–4 and columns 1–6 stay fixed while scrolling, so the frame identity stays
            // visible next to the data.
            dataWorksheet.View.FreezePanes(5, 7);

            // firstFeatureCol + count - 1 is the last feature column.
            ExcelExport.FormatTableHeader(dataWorksheet, 4, 1, 4, firstFeatureCol + mCellFeatures.Count() - 1);

            // Colour bands mark the three header groups: frame info (1–6), frame data (7–8) and
            // feature averages (9 onward).
            ExcelExport.FillCell(dataWorksheet, 3, 1, 4, 6, Color.LightSteelBlue);
            ExcelExport.FillCell(dataWorksheet, 3, 7, 4, 8, Color.PaleGreen);
            ExcelExport.FillCell(dataWorksheet, 3, firstFeatureCol, 4, firstFeatureCol + mCellFeatures.Count() - 1, Color.Tan);

            prog.Report(100);
        }




        /// <summary>
        /// One row per cell, ordered by the creation time of its frame: frame info in columns 1–5,
        /// the names of the regions holding the cell in column 6, and feature values from column 7;
        /// name is used for both the sheet name and its title.
        /// </summary>
        private void WriteCellList(IEnumerable<ModelCell> list, bool label, CancellationToken cancel, IProgress<int> progress, String name)
        {
            ExcelWorksheet dataWorksheet = mPackage.Workbook.Worksheets.Add(name);

            ExcelExport.WriteWorksheetHeader(dataWorksheet, name + " data", 1, 1, 3);

            int i = 1;

            //title frame info
            dataWorksheet.Cells[3, 1].Value = "Frame Info";
            dataWorksheet.Cells[3, 1, 3, 5].Style.Font.Bold = true;
            dataWorksheet.Cells[3, 1, 3, 5].Style.Font.Size = 12;
            dataWorksheet.Cells[3, 1, 3, 5].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid

            dataWorksheet.Cells[4, i++].Value = "Experiment";
            dataWorksheet.Cells[4, i++].Value = "Group";
            dataWorksheet.Cells[4, i++].Value = "Date time";
            dataWorksheet.Cells[4, i++].Value = "Frame ID";
            dataWorksheet.Cells[4, i++].Value = "Frame no.";

            // Column 6 holds the region names; its header is bold and filled but does not get the
            // larger title styling used across the frame-info group.
            dataWorksheet.Cells[3, i].Value = "Region info";
            dataWorksheet.Cells[3, i, 3, i].Style.Font.Bold = true;
            dataWorksheet.Cells[3, i, 3, i].Style.Font.Size = 12;
            dataWorksheet.Cells[4, i].Value = "Region(s)";

            //region stat adjust size to match cell
            dataWorksheet.Cells[3, i, 4, i].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid
            i++;

            // j remembers the first feature column (7) for the styling, filter and colour ranges
            // below.
            int j = i;

            dataWorksheet.Cells[3, i].Value = "Cell feature data";
            foreach (CellFeature cellFeature in mCellFeatures)
            {
                // Pixel-based features are relabelled in µm, because their values are multiplied
                // by the pixel scale below.
                if (CellFeatures.PxlFeatures.Contains(cellFeature))
                    dataWorksheet.Cells[4, i++].Value = cellFeature.Name() + " (µm)";
                else
                    dataWorksheet.Cells[4, i++].Value = cellFeature.NameAndUnit();
            }
            dataWorksheet.Cells[3, j, 3, j + mCellFeatures.Count - 1].Style.Font.Bold = true;
            dataWorksheet.Cells[3, j, 3, j + mCellFeatures.Count - 1].Style.Font.Size = 12;
            dataWorksheet.Cells[3, j, 4, j + mCellFeatures.Count - 1].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid
            cancel.ThrowIfCancellationRequested();

            ProgressGenerator prog = new ProgressGenerator(progress);
            prog.PrepareTicks(list.Count(), 100);
            int r = 5;

            // OrderBy is stable, so cells from the same frame keep their order in list.
            foreach (var cell in list.OrderBy(c => c.Frame.CreateDateTime))
            {
                i = 1;

                cancel.ThrowIfCancellationRequested();

                dataWorksheet.Cells[r, i++].Value = cell.Frame.Group.Project.Name;
                dataWorksheet.Cells[r, i++].Value = cell.Frame.Group.Name;
                dataWorksheet.Cells[r, i++].Value = cell.Frame.CreateDateTime.ToString();
                dataWorksheet.Cells[r, i++].Value = cell.Frame.ID;
                dataWorksheet.Cells[r, i++].Value = cell.Frame.Number;
                // SingleOrDefault throws if two frames share a GUID, and returns null when the
                // cell's frame is not among mFrames; then no colour is applied.
                VMDataAnalysisFrame frame = mFrames.SingleOrDefault(f => f.GUID == cell.Frame.GUID);
                if (frame != null)
                {
                    // i is 6 here after five increments, so i - 1 colours the "Frame no." cell of
                    // this row.
                    ExcelExport.FillCell(dataWorksheet, r, i - 1, r, i - 1, frame.Color);
                }

                // Selects every region whose population holds this cell, compared with ==, and
                // joins their names with ", ". Example: regions "A" and "B" give "A, B"; a cell in
                // no region gets an empty string.
                var enumerator = mLabels.Where(reg => reg.PopulationInLabel.FirstOrDefault(c => c == cell) != null).GetEnumerator();
                enumerator.MoveNext();
                String labelText = "";
                // The loop ends once Current is null, which it relies on after MoveNext has
                // returned false.
                while (enumerator.Current != null)
                {
                    labelText += enumerator.Current.Name;
                    if (enumerator.MoveNext()) labelText += ", ";
                }
                dataWorksheet.Cells[r, i++].Value = labelText;


                foreach (CellFeature cellFeature in mCellFeatures)
                {
                    // Values are read from the cell's feature map, so every exported feature must
                    // be present there.
                    float value = cell.Features[cellFeature];
                    // The scale of the first frame is used for every cell here; the Count() check
                    // keeps First() from throwing when there are no frames. Example: 10 px at 0.5
                    // µm/px is written as 5.
                    if (CellFeatures.PxlFeatures.Contains(cellFeature) && mFrames.Count() > 0)
                        value *= (float)mFrames.First().Model.Holographic.UmPerPixel;
                    ExcelExport.WriteCellValueDecimals(dataWorksheet, r, i++, value);
                }

                r++;
                prog.Tick(1);
            }

            // The filter spans the whole header row, from column 1 to the last feature column.
            dataWorksheet.Cells[4, 1, 4, j + mCellFeatures.Count - 1].AutoFilter = true;
            dataWorksheet.Cells.AutoFitColumns();

            // Freezes rows 1–4 and columns 1–6, so frame info and regions stay in view.
            dataWorksheet.View.FreezePanes(5, 7);

            // Features start at column 7, so the last one is Count + 6. Example: 3 features end at
            // column 9.
            ExcelExport.FormatTableHeader(dataWorksheet, 4, 1, 4, mCellFeatures.Count + 6);

            ExcelExport.FillCell(dataWorksheet, 3, 1, 4, 5, Color.LightSteelBlue);
            ExcelExport.FillCell(dataWorksheet, 3, 6, 4, 6, Color.Gold);
            ExcelExport.FillCell(dataWorksheet, 3, 7, 4, 7 + mCellFeatures.Count - 1, Color.Tan);
            prog.Report(100);
        }

        /// <summary>
        /// One row per region: name (filled with the region colour), number of cells in it, its
        /// percentage of the population, and the average of each feature over its cells, with pixel
        /// features converted to µm.
        /// </summary>
        private void WriteRegionStatsTab(CancellationToken cancel, IProgress<int> progress)
        {
            ExcelWorksheet dataWorksheet = mPackage.Workbook.Worksheets.Add("Region stats");

            ExcelExport.WriteWorksheetHeader(dataWorksheet, "Region statistics", 1, 1, 1);

            //title frame info
            dataWorksheet.Cells[3, 1].Value = "Region Info";
            dataWorksheet.Cells[3, 1, 3, 3].Style.Font.Bold = true;
            dataWorksheet.Cells[3, 1, 3, 3].Style.Font.Size = 12;
            dataWorksheet.Cells[3, 1, 3, 3].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid

            // The header format over columns 1–5 is applied before the header text is written; the
            // feature headers get their own format further down.
            ExcelExport.FormatTableHeader(dataWorksheet, 4, 1, 4, 5);
            dataWorksheet.Cells[3, 1, 4, 3].Style.Fill.BackgroundColor.SetColor(Color.LightSteelBlue);

            int row = 4;
            int j = 1;

            dataWorksheet.Cells[row, j++].Value = "Region name";
            dataWorksheet.Cells[row, j++].Value = "# Cells covered";
            dataWorksheet.Cells[row, j++].Value = "Percent of all cells";

            // Feature columns start at 4, right after the three region columns.
            int firstFeatureCol = j;
            dataWorksheet.Cells[3, firstFeatureCol].Value = "Avg. cell data";
            foreach (CellFeature cellFeature in mCellFeatures)
            {
                if (CellFeatures.PxlFeatures.Contains(cellFeature))
                    dataWorksheet.Cells[4, j++].Value = cellFeature.Name() + " (µm)";
                else
                    dataWorksheet.Cells[4, j++].Value = cellFeature.NameAndUnit();
            }

            dataWorksheet.Cells[3, firstFeatureCol, 3, firstFeatureCol + mCellFeatures.Count - 1].Style.Font.Bold = true;
            dataWorksheet.Cells[3, firstFeatureCol, 3, firstFeatureCol + mCellFeatures.Count - 1].Style.Font.Size = 12;
            dataWorksheet.Cells[3, firstFeatureCol, 4, firstFeatureCol + mCellFeatures.Count - 1].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid
            ExcelExport.FormatTableHeader(dataWorksheet, 4, firstFeatureCol, 4, firstFeatureCol + mCellFeatures.Count - 1);
            dataWorksheet.Cells[3, firstFeatureCol, 4, firstFeatureCol + mCellFeatures.Count - 1].Style.Fill.BackgroundColor.SetColor(Color.Tan);

            cancel.ThrowIfCancellationRequested();

            ProgressGenerator prog = new ProgressGenerator(progress);
            prog.PrepareTicks(mLabels.Count(), 100);

            row++;
            foreach (Label label in mLabels)
            {
                j = 1;

                cancel.ThrowIfCancellationRequested();

                // A null region name is written as an empty string.
                dataWorksheet.Cells[row, j].Value = label.Name ?? "";
                ExcelExport.FillCell(dataWorksheet, row, j, row, j, label.Color);
                j++;
                dataWorksheet.Cells[row, j++].Value = label.PopulationInLabel.Count;
                // The percentage comes from the label itself, not from mCells, so edge filtering
                // does not affect it.
                ExcelExport.WriteCellValueDecimals(dataWorksheet, row, j++, label.PercentageOfPopulationInLabel);
                // A region without cells gets no feature averages, which also avoids averaging an
                // empty set.
                if (label.PopulationInLabel.Count > 0)
                {
                    foreach (CellFeature cellFeature in mCellFeatures)
                    {
                        double value = label.PopulationInLabel.FeatureAverage(cellFeature);
                        // The average is multiplied by the first frame's µm per pixel; regions
                        // that span frames with different scales still use this single factor.
                        if (CellFeatures.PxlFeatures.Contains(cellFeature) && mFrames.Count() > 0)
                            value *= (float)mFrames.First().Model.Holographic.UmPerPixel;
                        ExcelExport.WriteCellValueDecimals(dataWorksheet, row, j++, value);
                    }
                }
                row++;
                prog.Tick(1);
            }

            dataWorksheet.Cells[4, 1, 4, firstFeatureCol + mCellFeatures.Count - 1].AutoFilter = true;
            dataWorksheet.Cells.AutoFitColumns();

            // Freezes the header rows and the region name column.
            dataWorksheet.View.FreezePanes(5, 2);

            prog.Report(100);
        }

        /// <summary>
        /// Cell list for a single region: the same layout as the All cells sheet but without the
        /// region column, so features start at column 6. Rows come from the list passed in, ordered
        /// by frame creation time.
        /// </summary>
        private void WriteRegionCellList(IEnumerable<ModelCell> list, Label region, CancellationToken cancel, IProgress<int> progress, String name)
        {
            ExcelWorksheet dataWorksheet = mPackage.Workbook.Worksheets.Add(name);

            ExcelExport.WriteWorksheetHeader(dataWorksheet, name + " data", 1, 1, 3);

            // add a color box in the upper left corner
            ExcelExport.FillCell(dataWorksheet, 1, 1, 1, 1, region.Color);

            int i = 1;

            //title frame info
            dataWorksheet.Cells[3, 1].Value = "Frame Info";
            dataWorksheet.Cells[3, 1, 3, 5].Style.Font.Bold = true;
            dataWorksheet.Cells[3, 1, 3, 5].Style.Font.Size = 12;
            dataWorksheet.Cells[3, 1, 3, 5].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid

            dataWorksheet.Cells[4, i++].Value = "Experiment";
            dataWorksheet.Cells[4, i++].Value = "Group";
            dataWorksheet.Cells[4, i++].Value = "Date time";
            dataWorksheet.Cells[4, i++].Value = "Frame ID";
            dataWorksheet.Cells[4, i++].Value = "Frame no.";

            // j is 6, the first feature column, since this sheet has no region column.
            int j = i;

            dataWorksheet.Cells[3, i].Value = "Cell feature data";
            foreach (CellFeature cellFeature in mCellFeatures)
            {
                if (CellFeatures.PxlFeatures.Contains(cellFeature))
                    dataWorksheet.Cells[4, i++].Value = cellFeature.Name() + " (µm)";
                else
                    dataWorksheet.Cells[4, i++].Value = cellFeature.NameAndUnit();
            }
            dataWorksheet.Cells[3, j, 3, j + mCellFeatures.Count - 1].Style.Font.Bold = true;
            dataWorksheet.Cells[3, j, 3, j + mCellFeatures.Count - 1].Style.Font.Size = 12;
            dataWorksheet.Cells[3, j, 4, j + mCellFeatures.Count - 1].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid

            cancel.ThrowIfCancellationRequested();

            ProgressGenerator prog = new ProgressGenerator(progress);
            prog.PrepareTicks(list.Count(), 100);
            int r = 5;

            foreach (var cell in list.OrderBy(c => c.Frame.CreateDateTime))
            {
                i = 1;

                cancel.ThrowIfCancellationRequested();

                dataWorksheet.Cells[r, i++].Value = cell.Frame.Group.Project.Name;
                dataWorksheet.Cells[r, i++].Value = cell.Frame.Group.Name;
                dataWorksheet.Cells[r, i++].Value = cell.Frame.CreateDateTime.ToString();
                dataWorksheet.Cells[r, i++].Value = cell.Frame.ID;
                dataWorksheet.Cells[r, i++].Value = cell.Frame.Number;
                // Frame lookup by GUID; SingleOrDefault throws on a duplicate GUID and gives null
                // when the frame is not found.
                VMDataAnalysisFrame frame = mFrames.SingleOrDefault(f => f.GUID == cell.Frame.GUID);
                if (frame != null)
                {
                    // i is 6 here, so the fill spans columns 4–5 (Frame ID and Frame no.).
                    ExcelExport.FillCell(dataWorksheet, r, i - 2, r, i - 1, frame.Color);
                }

                foreach (CellFeature cellFeature in mCellFeatures)
                {
                    var value = cell.Features[cellFeature];
                    // Uses the scale of the cell's own frame when it is found, otherwise the first
                    // frame's; with neither, pixel features are written unconverted.
                    if (CellFeatures.PxlFeatures.Contains(cellFeature) && (frame != null || mFrames.Count() > 0))
                        value *= (float)(frame ?? mFrames.First()).Model.Holographic.UmPerPixel;
                    ExcelExport.WriteCellValueDecimals(dataWorksheet, r, i++, value);
                }
                r++;

                prog.Tick(1);
            }

            dataWorksheet.Cells.AutoFitColumns();

            // Freezes rows 1–4 and the five frame-info columns.
            dataWorksheet.View.FreezePanes(5, 6);

            // The last header column is 5 + Count because features start at 6.
            ExcelExport.FormatTableHeader(dataWorksheet, 4, 1, 4, 5 + mCellFeatures.Count);

            ExcelExport.FillCell(dataWorksheet, 3, 1, 4, 5, Color.LightSteelBlue);
            ExcelExport.FillCell(dataWorksheet, 3, j, 4, j + mCellFeatures.Count - 1, Color.Tan);
            prog.Report(100);
        }

        /// <summary>
        /// One row per region with its name, a type description, and the polygon vertices for
        /// feature-region labels; other label types leave type and coordinates blank.
        /// </summary>
        private void WriteRegionInfoTab(CancellationToken cancel, IProgress<int> progress)
        {
            ExcelWorksheet dataWorksheet = mPackage.Workbook.Worksheets.Add("Region info");

            ExcelExport.WriteWorksheetHeader(dataWorksheet, "Region information", 1, 1, 1);

            //title frame info
            dataWorksheet.Cells[3, 1].Value = "Region Info";

            int row = 4;
            int j = 1;

            dataWorksheet.Cells[row, j++].Value = "Region name";
            dataWorksheet.Cells[row, j++].Value = "Type";
            dataWorksheet.Cells[row, j++].Value = "Coordinates";

            // j is 4 after the three headers, so j - 1 = 3 limits styling to the three columns.
            dataWorksheet.Cells[3, 1, 3, j - 1].Style.Font.Bold = true;
            dataWorksheet.Cells[3, 1, 3, j - 1].Style.Font.Size = 12;
            dataWorksheet.Cells[3, 1, 4, j - 1].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid
            ExcelExport.FormatTableHeader(dataWorksheet, 4, 1, 4, j - 1);
            dataWorksheet.Cells[3, 1, 4, j - 1].Style.Fill.BackgroundColor.SetColor(Color.Tan);

            cancel.ThrowIfCancellationRequested();

            ProgressGenerator prog = new ProgressGenerator(progress);
            prog.PrepareTicks(mLabels.Count(), 100);

            row++;
            foreach (Label label in mLabels)
            {
                j = 1;

                cancel.ThrowIfCancellationRequested();

                dataWorksheet.Cells[row, j].Value = label.Name ?? "";
                ExcelExport.FillCell(dataWorksheet, row, j, row, j, label.Color);
                j++;
                if (label is FeatureRegionLabel)
                {
                    FeatureRegionLabel featureLabel = label as FeatureRegionLabel;

                    // The type text names both axes of the feature plot the region was drawn on.
                    dataWorksheet.Cells[row, j++].Value = "Feature-region (" + featureLabel.Region.XFeature.NameAndUnit() + ", " + featureLabel.Region.YFeature.NameAndUnit() + ")";

                    String points = "";
                    // Writes all points but the last, each followed by "; ", then the last one
                    // without a separator. Example: (1.23456, 2) and (3, 4) give "(1.235, 2); (3,
                    // 4)". Points must hold at least one entry, since both the range and Last()
                    // need it.
                    foreach (var point in featureLabel.Region.Points.GetRange(0, featureLabel.Region.Points.Count() - 1))
                    {
                        points += "(" + Math.Round(point.X, 3) + ", " + Math.Round(point.Y, 3) + "); ";
                    }
                    var last = featureLabel.Region.Points.Last();
                    points += "(" + Math.Round(last.X, 3) + ", " + Math.Round(last.Y, 3) + ")";

                    dataWorksheet.Cells[row, j++].Value = points;
                }
                else
                {
                    // Skips the two columns so j ends at 4 in either branch, which the AutoFilter
                    // after the loop depends on.
                    j += 2;
                }

                row++;
                prog.Tick(1);
            }

            // j is 4 after the loop, so the filter covers columns 1–3.
            dataWorksheet.Cells[4, 1, 4, j - 1].AutoFilter = true;

            dataWorksheet.View.FreezePanes(5, 2);
            dataWorksheet.Cells.AutoFitColumns();
            prog.Report(100);
        }

        /// <summary>
        /// Adds a sheet with one box-whisker chart per feature, stacked vertically, each plotting
        /// the x and y ranges on dataWorksheet that boxPlotFeaturesRanges holds for that feature.
        /// </summary>
        private void WriteFeaturesByFrame(ExcelWorksheet dataWorksheet, Dictionary<CellFeature, Tuple<ExcelRange, ExcelRange>> boxPlotFeaturesRanges)
        {
            ExcelWorksheet featureByFrameGraphWS = mPackage.Workbook.Worksheets.Add("Frame feature graphs");

            ExcelExport.WriteWorksheetHeader(featureByFrameGraphWS, "Graphs - Features by frame", 1, 1, 1);

            int chartHeight = 400;
            int chartWidth = 1000;
            int chartCount = 0;
            foreach (CellFeature cellFeature in mCellFeatures)
            {
                ExcelBoxWhiskerChart chart = featureByFrameGraphWS.Drawings.AddBoxWhiskerChart(cellFeature.NameAndUnit());
                chart.Title.Text = cellFeature.NameAndUnit();
                // Math.Max keeps the width at least 300; with chartWidth at 1000 it is always
                // 1000.
                chart.SetSize(Math.Max(chartWidth, 300), chartHeight);
                // Each chart is placed 410 px below the one before, starting 50 px down. Example:
                // the third chart (chartCount 2) sits at 50 + 2*410 = 870.
                chart.SetPosition(50 + chartCount * (chartHeight + 10), 10);
                // The dictionary must hold an entry for every feature in mCellFeatures; a missing
                // one throws KeyNotFoundException.
                ExcelRange xRange = boxPlotFeaturesRanges[cellFeature].Item1;
                ExcelRange yRange = boxPlotFeaturesRanges[cellFeature].Item2;
                // Ranges are rebuilt from their addresses on dataWorksheet, so the series always
                // point at that sheet; outliers are hidden.
                chart.Series.Add(dataWorksheet.Cells[xRange.Address], dataWorksheet.Cells[yRange.Address]).ShowOutliers = false;
                chartCount++;
            }
        }

        /// <summary>
        /// Same chart layout as WriteFeaturesByFrame, on its own "Group feature graphs" sheet,
        /// using the ranges passed in for the grouping by group.
        /// </summary>
        private void WriteFeaturesByGroup(ExcelWorksheet dataWorksheet, Dictionary<CellFeature, Tuple<ExcelRange, ExcelRange>> boxPlotFeaturesRanges)
        {
            ExcelWorksheet featureByGroupGraphWS = mPackage.Workbook.Worksheets.Add("Group feature graphs");

            ExcelExport.WriteWorksheetHeader(featureByGroupGraphWS, "Graphs - Features by group", 1, 1, 1);

            int chartHeight = 400;
            int chartWidth = 1000;
            int chartCount = 0;
            foreach (CellFeature cellFeature in mCellFeatures)
            {
                ExcelBoxWhiskerChart chart = featureByGroupGraphWS.Drawings.AddBoxWhiskerChart(cellFeature.NameAndUnit());
                chart.Title.Text = cellFeature.NameAndUnit();
                chart.SetSize(Math.Max(chartWidth, 300), chartHeight);
                chart.SetPosition(50 + chartCount * (chartHeight + 10), 10);
                ExcelRange xRange = boxPlotFeaturesRanges[cellFeature].Item1;
                ExcelRange yRange = boxPlotFeaturesRanges[cellFeature].Item2;
                chart.Series.Add(dataWorksheet.Cells[xRange.Address], dataWorksheet.Cells[yRange.Address]).ShowOutliers = false;
                chartCount++;
            }
        }

        /// <summary>
        /// One row per frame: frame info in columns 1–6, image size, scale, area and phase values
        /// plus the laser wavelength in columns 7–16, and two fluorescence columns added when any
        /// frame reports fluorescence.
        /// </summary>
        private void WriteFrameInfoTab(CancellationToken cancel, IProgress<int> progress)
        {
            ExcelWorksheet dataWorksheet = mPackage.Workbook.Worksheets.Add("Frame info");

            ExcelExport.WriteWorksheetHeader(dataWorksheet, "Frame info", 1, 1, 3);

            // Frame stats
            dataWorksheet.Cells[3, 1].Value = "Frame Info";

            dataWorksheet.Cells[3, 1, 3, 6].Style.Font.Bold = true;
            dataWorksheet.Cells[3, 1, 3, 6].Style.Font.Size = 12;
            dataWorksheet.Cells[3, 1, 3, 6].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid

            int j = 1;

            dataWorksheet.Cells[4, j++].Value = "Experiment";
            dataWorksheet.Cells[4, j++].Value = "Group";
            dataWorksheet.Cells[4, j++].Value = "Date time";
            dataWorksheet.Cells[4, j++].Value = "Description";
            dataWorksheet.Cells[4, j++].Value = "Frame ID";
            dataWorksheet.Cells[4, j++].Value = "Frame no.";

            dataWorksheet.Cells[3, j].Value = "Frame Data";
            dataWorksheet.Cells[4, j++].Value = "Image width (pxl)";
            dataWorksheet.Cells[4, j++].Value = "Image height (pxl)";
            dataWorksheet.Cells[4, j++].Value = "Image scale factor (µm/pxl)";
            dataWorksheet.Cells[4, j++].Value = "Image width (µm)";
            dataWorksheet.Cells[4, j++].Value = "Image height (µm)";
            dataWorksheet.Cells[4, j++].Value = "Image area (µm²)";
            dataWorksheet.Cells[4, j++].Value = "Min phase shift (rad)";
            dataWorksheet.Cells[4, j++].Value = "Max phase shift (rad)";
            dataWorksheet.Cells[4, j++].Value = "Total phase shift (rad)";
            dataWorksheet.Cells[4, j++].Value = "Laser wavelength (nm)";

            // The fluorescence header is added if at least one frame has it; frames without it
            // leave those two cells blank.
            if( mFrames.Any( f => f.AnalysisFrame.Frame.HasFluorescence ) )
            {
                dataWorksheet.Cells[4, j++].Value = "Fls. excitation wavelength (nm)";
                dataWorksheet.Cells[4, j++].Value = "Fls. exposure time (ms)";
            }
            // One past the last header column: 17 without fluorescence, 19 with it.
            int headerColumnEnd = j;

            dataWorksheet.Cells[3, 7, 3, j - 1].Style.Font.Bold = true;
            dataWorksheet.Cells[3, 7, 3, j - 1].Style.Font.Size = 12;
            dataWorksheet.Cells[3, 7, 3, j - 1].Style.Fill.PatternType = ExcelFillStyle.Solid; //Set Pattern for the background to Solid

            cancel.ThrowIfCancellationRequested();

            ProgressGenerator prog = new ProgressGenerator(progress);
            prog.PrepareTicks(mFrames.Count(), 100);

            int r = 5;
            foreach (VMDataAnalysisFrame frame in mFrames)
            {
                cancel.ThrowIfCancellationRequested();

                j = 1;
                dataWorksheet.Cells[r, j++].Value = frame.Group.Project.Name;
                dataWorksheet.Cells[r, j++].Value = frame.Group.Name;
                dataWorksheet.Cells[r, j++].Value = frame.CreateDateTime.ToString();
                dataWorksheet.Cells[r, j++].Value = frame.Comment;
                dataWorksheet.Cells[r, j++].Value = frame.ID;
                dataWorksheet.Cells[r, j].Value = frame.Number;
                ExcelExport.FillCell(dataWorksheet, r, j, r, j, frame.Color);
                j++;

                // Size, phase range and total phase are all read from the holographic channel
                // image of each frame.
                ChannelImage image = frame.Model.Holographic.GetChannelImage();
                dataWorksheet.Cells[r, j++].Value = image.Width;
                dataWorksheet.Cells[r, j++].Value = image.Height;
                ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, frame.Model.Holographic.UmPerPixel);
                // Physical size is scale times pixel count. Example: 0.5 µm/px with 1000×800 px
                // gives 500×400 µm and an area of 200000 µm².
                ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, frame.Model.Holographic.UmPerPixel * image.Width);
                ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, frame.Model.Holographic.UmPerPixel * image.Height);
                ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, (frame.Model.Holographic.UmPerPixel * image.Width) * (frame.Model.Holographic.UmPerPixel * image.Height));
                ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, image.MinValue);
                ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, image.MaxValue);
                // Sums the phase of every pixel in the image; see calcTotalPhaseShift.
                ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, this.calcTotalPhaseShift(image));
                ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, frame.Model.Holographic.WaveLengthNm);

                // This row check reads frame.Model.HasFluorescence, while the header check above
                // reads AnalysisFrame.Frame.HasFluorescence.
                if( frame.Model.HasFluorescence )
                {
                    ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, frame.Model.Fluorescence.ExcitationWavelength);
                    ExcelExport.WriteCellValueDecimals(dataWorksheet, r, j++, frame.Model.Fluorescence.ExposureTime);
                }

                r++;
                prog.Tick(1);
            }

            dataWorksheet.Cells.AutoFitColumns();

            dataWorksheet.View.FreezePanes(5, 7);

            // Restores the end column saved before the row loop, because j was reused inside it.
            j = headerColumnEnd;

            ExcelExport.FormatTableHeader(dataWorksheet, 4, 1, 4, j-1);

            // Colours the header groups: frame info 1–6, columns 7–8, and from column 9 up to the
            // last header.
            dataWorksheet.Cells[3, 1, 4, 6].Style.Fill.BackgroundColor.SetColor(Color.LightSteelBlue);
            dataWorksheet.Cells[3, 7, 4, 8].Style.Fill.BackgroundColor.SetColor(Color.PaleGreen);
            dataWorksheet.Cells[3, 9, 4, j-1].Style.Fill.BackgroundColor.SetColor(Color.Tan);
            prog.Report(100);
        }

        /// <summary>
        /// Adds up every pixel value of the image by reading its buffer as 32-bit floats through a
        /// pointer, then disposes the image data.
        /// </summary>
        public unsafe float calcTotalPhaseShift(ChannelImage image)
        {
            ImageData imageData = image.GetData();

            float totalPhaseShift = 0;

            float* data = (float*)imageData.Data;

            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    // Rows are DataRowStridePixels apart, so padding after Width in each row is
                    // skipped. Example: with a stride of 1024 and a width of 1000, pixel (3, 2) is
                    // read at index 2051 and indices 1000–1023 of each row are never added.
                    totalPhaseShift += data[y * imageData.DataRowStridePixels + x];
                }
            }

            // Disposed only after the loop has finished, since the pointer reads from this data.
            imageData.Dispose();

            return totalPhaseShift;
        }

    }
}
