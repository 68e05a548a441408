using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Style;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis;
using static RENRIVAN.Capture.Vessel.VesselConfiguration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;


namespace RENRIVAN.HstudioNG.Utilities.ExcelExport
{
    public static class ExcelExport
    {
        /// <summary>
        /// static function that returns an Excel Package pointer
        /// </summary>
        /// <returns></returns>

        #region Methods

        public static OfficeOpenXml.ExcelPackage GetExcelPackage()
        {
            // Creates an empty in-memory package; ExcelPackage is IDisposable, so the caller owns
            // it and should dispose it after saving.
            return new OfficeOpenXml.ExcelPackage();
        }

        /// <summary>
        /// Saves the excel package at the given location
        /// </summary>
        /// <param name="filename">file name containing the path</param>
        /// <param name="package">the excel package pointer</param>
        public static void SaveExcelPackage(string filename, OfficeOpenXml.ExcelPackage package)
        {
            // An existing file is deleted first so SaveAs always writes a fresh file; exceptions
            // from Delete (for example a file held open elsewhere) or from SaveAs reach the
            // caller.
            FileInfo fi = new FileInfo(filename);

            if (fi.Exists)
            {
                fi.Delete();
            }

            package.SaveAs(fi);
        }

        /// <summary>
        ///  Writes the Header of a Worksheet
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="title"></param>
        /// <param name="row"></param>
        /// <param name="col"></param>
        /// <param name="nMergeCols"></param>
        public static void WriteWorksheetHeader(OfficeOpenXml.ExcelWorksheet ws, string title, int row, int col,
            int nMergeCols)
        {
            // The title goes only into the top-left cell; after merging, Excel shows only that
            // cell's value and style across the block.
            ws.Cells[row, col].Value = title;
            ws.Cells[row, col].Style.Font.Bold = true;
            ws.Cells[row, col].Style.Font.Size = 14;
            // Merges exactly nMergeCols cells, col through col + nMergeCols - 1; with nMergeCols =
            // 3 and col = 2 that is columns 2 to 4.
            ws.Cells[row, col, row, col + nMergeCols - 1].Merge = true;
        }

        /// <summary>
        /// Same as WriteWorksheetHeader at font size 13, but the merge runs from col to col +
        /// nMergeCols, so nMergeCols = 3 and col = 2 merge columns 2 to 5, four cells.
        /// </summary>
        public static void WriteWorksheetSubHeader(OfficeOpenXml.ExcelWorksheet ws, string title, int row, int col, int nMergeCols)
        {
            ws.Cells[row, col].Value = title;
            ws.Cells[row, col].Style.Font.Bold = true;
            ws.Cells[row, col].Style.Font.Size = 13;
            ws.Cells[row, col, row, col + nMergeCols].Merge = true;
        }

        /// <summary>
        /// Formats the Cells with the given number of decimals
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="rowStart"></param>
        /// <param name="colStart"></param>
        /// <param name="rowEnd"></param>
        /// <param name="colEnd"></param>
        public static void FormatCellsUncertainty(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, bool useExponential = false, int noDecimals = 1)
        {
            // format cells
            // decimals:
            string formatDecimals = "";
            // Builds the fraction part of the format: noDecimals = 2 gives ".00", and zero or a
            // negative count gives an empty string, so the whole format becomes "0" or "0E+0".
            if (noDecimals > 0)
                formatDecimals = ".";
            for (int i = 0; i < noDecimals; i++)
            {
                formatDecimals += "0";
            }

            // Columns form the outer loop and rows the inner one; each cell gets the same format,
            // for example "0.00E+0" when useExponential is true and noDecimals is 2.
            for (int i = colStart; i <= colEnd; i++)
            {
                for (int j = rowStart; j <= rowEnd; j++)
                {
                    // Any exception while setting a single cell's format is swallowed so the
                    // remaining cells of the range are still processed.
                    try
                    {
                        if (useExponential)
                        {
                            ws.Cells[j, i].Style.Numberformat.Format = "0" + formatDecimals + "E+0";
                        }
                        else
                        {
                            ws.Cells[j, i].Style.Numberformat.Format = "0" + formatDecimals;
                        }

                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The value is written first, because FormatCellsDecimals picks the format from the value
        /// stored in the cell.
        /// </summary>
        public static void WriteCellValueDecimals(OfficeOpenXml.ExcelWorksheet ws, int row, int col, double value)
        {
            ws.Cells[row, col].Value = value;
            ExcelExport.FormatCellsDecimals(ws, row, col, row, col);
        }

        /// <summary>
        /// The "[h]" pattern lets the hour count run past 24, so a span of 27 hours 5 minutes shows
        /// as 27:05 instead of wrapping to 3:05.
        /// </summary>
        public static void WriteTime(OfficeOpenXml.ExcelWorksheet ws, int row, int col, TimeSpan value)
        {
            ws.Cells[row, col].Value = value;
            ws.Cells[row, col].Style.Numberformat.Format = "[h]:mm";
        }

        /// <summary>
        /// Chooses a number format for each cell from the magnitude of its value, so small values
        /// keep significant digits and large ones drop needless decimals.
        /// </summary>
        public static void FormatCellsDecimals(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd)
        {
            // Formulas in the range are calculated first so that formula cells hold a computed
            // value for the type check and thresholds below.
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Calculate();
            // format cells
            for (int i = colStart; i <= colEnd; i++)
            {
                for (int j = rowStart; j <= rowEnd; j++)
                {
                    try
                    {
                        // Only cells whose stored value is a Double are formatted; integers, text,
                        // dates and empty cells keep whatever format they already had.
                        if (ws.Cells[j, i].Value is Double)
                        {
                            Double value = ws.GetValue<Double>(j, i);
                            // The branches are tried in order, so each threshold holds only when
                            // the earlier ones failed: for example -250 gets "0", -0.005 gets
                            // "0.000", 0.004 gets "0.00E+0" (4.00E-3), 3.14159 gets "0.00" (3.14),
                            // 42.7 gets "00.0" and 512 gets "0". Exactly zero is shown as "0.0".
                            if (value < -10000)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.00E+0";
                            else if (value < -100)
                                ws.Cells[j, i].Style.Numberformat.Format = "0";
                            else if (value < -10)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.0";
                            else if (value < -.01)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.00";
                            else if (value < -.001)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.000";
                            else if (value < 0)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.00E+0";
                            else if (value == 0)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.0";
                            else if (Math.Abs(value) < 0.01)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.00E+0";
                            else if (100 <= value)
                                ws.Cells[j, i].Style.Numberformat.Format = "0";
                            else if (10 <= value && value < 100)
                                ws.Cells[j, i].Style.Numberformat.Format = "00.0";
                            else if (1 <= value && value < 10)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.00";
                            else if (.1 <= value && value < 1)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.000";
                            else if (.01 <= value && value < .1)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.0000";
                        }
                    }
                    catch (FormatException) { }
                }
            }
        }

        /// <summary>
        /// Like FormatCellsDecimals but switches to scientific notation at both ends of the scale
        /// and reads every cell through a conversion to Double, not only cells already holding a
        /// Double.
        /// </summary>
        public static void FormatCellsScientific(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd)
        {
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Calculate();
            // format cells
            for (int i = colStart; i <= colEnd; i++)
            {
                for (int j = rowStart; j <= rowEnd; j++)
                {
                    try
                    {
                        // GetValue converts the stored value to Double; cells whose content cannot
                        // be converted throw and are skipped by the catch below.
                        Double value = ws.GetValue<Double>(j, i);
                        // Zero values keep their existing format, since zero falls into none of
                        // the magnitude bands.
                        if (value != 0.0)
                        {

                            // Branch order matters: 2500 and 0.004 both get "0.00E+0", 250 gets
                            // "000", 42.7 gets "00.0". Negative values between -1000 and -0.01
                            // match none of the later positive-only bands and keep their existing
                            // format.
                            if (Math.Abs(value) >= 1000 || Math.Abs(value) < .01)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.00E+0";
                            else if ((100 <= value && value < 1000))
                                ws.Cells[j, i].Style.Numberformat.Format = "000";
                            else if (10 <= value && value < 100)
                                ws.Cells[j, i].Style.Numberformat.Format = "00.0";
                            else if (1 <= value && value < 10)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.00";
                            else if (.1 <= value && value < 1)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.000";
                            else if (.01 <= value && value < .1)
                                ws.Cells[j, i].Style.Numberformat.Format = "0.0000";
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public static void WriteCellValueScientific(OfficeOpenXml.ExcelWorksheet ws, int row, int col, Double value)
        {
            ws.Cells[row, col].Value = value;
            ExcelExport.FormatCellsScientific(ws, row, col, row, col);
        }

        /// <summary>
        /// Creates a line chart whose x axis is titled as time in hours and minutes; the title
        /// string is also used as the drawing's name on the worksheet.
        /// </summary>
        public static ExcelLineChart GetTimeseriesLineChart(OfficeOpenXml.ExcelWorksheet ws, string title, string yAxisTitle, int chartWidth, int chartHeight)
        {
            // The cast holds because AddChart with eChartType.Line returns an ExcelLineChart.
            ExcelLineChart chart = ws.Drawings.AddChart(title, eChartType.Line) as ExcelLineChart;
            chart.Title.Text = title;
            chart.Title.Font.Size = 13;
            chart.XAxis.Title.Text = "Time (hh:mm)";
            chart.XAxis.Title.Font.Size = 12;
            chart.YAxis.Title.Text = yAxisTitle;
            chart.YAxis.Title.Font.Size = 12;
            // Minor tick marks are hidden, data points sit between the category ticks, and gaps in
            // the data are bridged by connecting the line across blank cells.
            chart.XAxis.MinorUnit = 2;
            chart.XAxis.MinorTickMark = eAxisTickMark.None;
            chart.XAxis.CrossBetween = eCrossBetween.Between;
            chart.DisplayBlanksAs = eDisplayBlanksAs.Span;
            // minimum size required to render axis labels
            chart.SetSize(Math.Max(chartWidth, 300), chartHeight);
            // The width is raised to at least 300 pixels, so a requested width of 200 yields a
            // 300-pixel chart while the height is used as given.
            return chart;
        }

        /// <summary>
        /// Creates a smoothed scatter chart with a base-10 logarithmic x axis, meant for dose
        /// values spread over several orders of magnitude.
        /// </summary>
        public static ExcelScatterChart GetDoseResponseLineChart(OfficeOpenXml.ExcelWorksheet ws, string title, string yAxisTitle, string xAxisTitle, int chartWidth, int chartHeight, double yAxisCrossesAt)
        {
            ExcelScatterChart scatterChart = ws.Drawings.AddChart(title, eChartType.XYScatterSmooth) as ExcelScatterChart;

            scatterChart.Title.Text = title;
            scatterChart.Title.Font.Size = 12;

            scatterChart.XAxis.Title.Text = xAxisTitle;
            scatterChart.XAxis.Title.Font.Size = 11;
            scatterChart.XAxis.LogBase = 10;// standard is log base 10 because of auto formatting on the x-axis
                                            // the axis will 'cross' at the y axis at a specific location --- only in Excel however.
            scatterChart.YAxis.CrossesAt = yAxisCrossesAt;
            // https://groups.google.com/forum/#!topic/epplus/3d92MkangeU
            scatterChart.YAxis.Title.Text = yAxisTitle;
            scatterChart.YAxis.Title.Font.Size = 11;
            // The y axis starts at zero and the legend sits above the plot area; blanks are
            // spanned as in the time-series chart.
            scatterChart.YAxis.MinValue = 0;
            scatterChart.Legend.Position = eLegendPosition.Top;
            scatterChart.DisplayBlanksAs = eDisplayBlanksAs.Span;
            // minimum size required to render axis labels
            scatterChart.SetSize(Math.Max(chartWidth, 300), chartHeight);
            // The x-axis label format is derived from the same crossing value, so for a crossing
            // at 0.05 the labels use "0.0" and the lowest dose tick is readable.
            scatterChart.XAxis.Format = GetFormatFromDoseZeroApproximation(yAxisCrossesAt);
            return scatterChart;
        }

        /// <summary>
        /// Joins the month/day pattern, the year and the short time pattern, all formatted with the
        /// current culture, so the exact text varies with the user's regional settings.
        /// </summary>
        public static string GetDateTimeString(DateTime dateTime)
        {
            ///https://stackoverflow.com/questions/7144816/c-what-string-format-should-i-use-to-format-a-datetime-for-a-tooltip

            return dateTime.ToString("m") + " " +  dateTime.Year.ToString() + ", " + dateTime.ToString(("t"));
        }

        /// <summary>
        /// Gets an average Height and Width for cells
        /// </summary>
        /// <returns></returns>
        public static Size GetSize(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd)
        {
            // Sums the heights of all rows and widths of all columns in the block, so the result
            // is the total size of the range, not a per-cell average.
            Size size = new Size();

            double height = 0;
            double width = 0;
            for (int r = rowStart; r <= rowEnd; r++)
            {
                height += ws.Row(r).Height;
            }
            for (int c = colStart; c <= colEnd; c++)
            {
                width += ws.Column(c).Width;
            }

            //https://support.microsoft.com/en-gb/kb/823609
            double FACTOR_HEIGHT = 0.75;
            double FACTOR_WIDTH = 0.1423;
            // Row height is in points and dividing by 0.75 converts to pixels; column width is in
            // character units and dividing by 0.1423 scales by about 7.03. Example: three rows of
            // 15 points give 45 / 0.75 = 60, and two columns of width 9.14 give 18.28 / 0.1423 ≈
            // 128.5, floored to 128.
            height /= FACTOR_HEIGHT;
            width /= FACTOR_WIDTH;
            size.Height = (int)Math.Floor(height);
            size.Width = (int)Math.Floor(width);

            return size;
        }

        // truncate a string to X characters
        // for graphs: ws.Drawings.First().Name = "graph way too long".Truncate(8);
        public static string Truncate(this string value, int maxLength)
        {
            // Null and empty strings are returned unchanged; a string no longer than maxLength is
            // returned as is, otherwise its first maxLength characters.
            if (string.IsNullOrEmpty(value)) return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// returns the frame position for one well that overall have been analyzed in all 
        /// timepoints of a dataset
        /// </summary>
        /// <param name="dataset"></param>
        /// <returns></returns>
        public static Dictionary<Well, List<Models.Experiments.FramePosition>> GetFramePositionsPerWell(IDataset dataset, List<Timepoint> timepoints)
        {
            // Collects, per well, every frame position seen in any analysed timepoint, with
            // positions in first-seen order and no duplicates.
            Dictionary<Well, List<Models.Experiments.FramePosition>> framePositions = new Dictionary<Well, List<Models.Experiments.FramePosition>>();

            // Timepoints are processed in ascending Index order, so positions from earlier
            // timepoints come before those first appearing later.
            foreach (var tp in timepoints.OrderBy(t => t.Index))
            {
                // it is possible that certain timepoints were not analyzed on the IDataset (i.e., just skipped)
                bool timepointWasAnalyzed = false;
                // A linear scan of the dataset timeline for each requested timepoint; timepoints
                // absent from the timeline contribute nothing.
                foreach(var dsTp in dataset.GetTimeline())
                {
                    if(dsTp.Index == tp.Index)
                    {
                        timepointWasAnalyzed = true;
                        break;
                    }
                }
                if (!timepointWasAnalyzed) continue;

                // right now this is kinda hard coded, we basically assume that the first data point has the complete list of positions analyzed
                // however if we would have more complex run types and positions for timepoints were independent of each other, we would need to change this
                int timeIndex = tp.Index;
                // Only the first data point with this timepoint index is read; its FrameData keys
                // are the positions, taken in NumberInWell order.
                if (dataset.DataPoints.Any(d => d.Time.Index == timeIndex))
                {
                    foreach (var p in dataset.DataPoints.First(d => d.Time.Index == timeIndex).FrameData.Keys.OrderBy(pv => pv.NumberInWell))
                    {
                        var w = p.Position.Well;
                        if (!framePositions.ContainsKey(w)) framePositions.Add(w, new List<Models.Experiments.FramePosition>());
                        // Contains uses FramePosition's equality, so a position already added from
                        // an earlier timepoint is not repeated.
                        if (!framePositions[w].Contains(p))
                            framePositions[w].Add(p);
                    }
                }
            }
            return framePositions;
        }

        /// <summary>
        /// Gets the frame data (if it exists) for a specific timepoint and frame position
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="timepoint"></param>
        /// <param name="position"></param>
        /// <returns></returns>
        public static IDataset.FrameData GetFrameData(IDataset dataset, Timepoint timepoint, Models.Experiments.FramePosition position)
        {
            // Returns null both when no data point has the timepoint's index and when that data
            // point holds no entry for the position.
            IDataset.FrameData frameData = null;
            // Matching is by timepoint Index only; if several data points share an index, the
            // first one wins.
            IDataset.DataPoint dataPoint = dataset.DataPoints.FirstOrDefault(dp => dp.Time.Index == timepoint.Index);
            if (dataPoint != null && dataPoint.FrameData.Keys.Contains(position))
            {
                frameData = dataPoint.FrameData[position];
            }
            return frameData;
        }


        /// <summary>
        /// http://www.hslpicker.com/#3A7330
        /// Gets a cell background color for Excel
        /// </summary>
        /// <param name="primary"> for headers, primary should be more dark, used for first row </param>
        /// <param name="altHue"> for alternating hue, used for alternating columns </param>
        /// <param name="altLightness"> alternating lightness for alternating columns</param>
        /// <returns></returns>
        public static System.Drawing.Color GetCellFillColor(bool primary, bool altHue, bool altLightness)
        {
            // Two hues distinguish alternating column groups, and three lightness levels separate
            // the primary header row from the ordinary and alternate rows; saturation is the same
            // for all.
            double lowHue = 100;
            double highHue = 160;
            double saturation = 80;
            double primaryLightness = 150;
            double secondaryLightness = 190;
            double altSecondaryLightness = 210;
            HSLColor color = null;
            // primary takes precedence over altLightness, so a primary cell always uses
            // primaryLightness whatever altLightness is.
            if (altHue)
            {
                if (primary)
                    color = new HSLColor(highHue, saturation, primaryLightness);
                else if (altLightness)
                    color = new HSLColor(highHue, saturation, altSecondaryLightness);
                else
                    color = new HSLColor(highHue, saturation, secondaryLightness);
            }
            else
            {
                if (primary)
                    color = new HSLColor(lowHue, saturation, primaryLightness);
                else if (altLightness)
                    color = new HSLColor(lowHue, saturation, altSecondaryLightness);
                else
                    color = new HSLColor(lowHue, saturation, secondaryLightness);
            }

            // HSLColor produces a WPF colour, and its ARGB channels are copied into the
            // System.Drawing colour EPPlus expects.
            System.Windows.Media.Color c = color.ToColor();
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }


        public static string GetCellIndicesAsExcelText(int rowIdx, List<int> columns)
        {
            string addresses = "";
            // Builds a comma-separated multi-cell address in one row: row 2 with columns [1, 3]
            // gives the address of A2, a comma, then that of C2. An empty list yields an empty
            // string.
            foreach (int colIdx in columns)
            {
                addresses += ExcelCellBase.GetAddress(rowIdx, colIdx, rowIdx, colIdx);
                if (colIdx != columns.Last())
                    addresses += ",";
            }
            return addresses;
        }

        /// <summary>
        /// Applies the shared header styling, then sets the largest header font size, 14;
        /// FormatHeader2 to FormatHeader4 step down to 13, 12 and 11.
        /// </summary>
        public static void FormatHeader1(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Drawing.Color color, bool mergeCells)
        {
            FormatHeader(ws, rowStart, colStart, rowEnd, colEnd, color, mergeCells);
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Style.Font.Size = 14;
        }

        /// <summary>
        /// Converts the WPF colour by copying its ARGB channels and delegates to the System.Drawing
        /// overload; the other Media.Color overloads here work the same way.
        /// </summary>
        public static void FormatHeader2(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Windows.Media.Color color, bool mergeCells)
        {
            System.Drawing.Color c = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            FormatHeader2(ws, rowStart, colStart, rowEnd, colEnd, c, mergeCells);
        }

        public static void FormatHeader2(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Drawing.Color color, bool mergeCells)
        {
            FormatHeader(ws, rowStart, colStart, rowEnd, colEnd, color, mergeCells);
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Style.Font.Size = 13;
        }

        public static void FormatHeader3(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Windows.Media.Color color, bool mergeCells)
        {
            System.Drawing.Color c = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            FormatHeader3(ws, rowStart, colStart, rowEnd, colEnd, c, mergeCells);
        }

        public static void FormatHeader3(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Drawing.Color color, bool mergeCells)
        {
            FormatHeader(ws, rowStart, colStart, rowEnd, colEnd, color, mergeCells);
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Style.Font.Size = 12;
        }

        /// <summary>
        /// Uses a fixed light steel blue fill with bold text instead of a caller-supplied colour.
        /// </summary>
        public static void FormatTableHeader(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, bool useFilter = false)
        {
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Style.Font.Bold = true;
            ws.Cells[range].Style.Fill.PatternType = ExcelFillStyle.Solid;
            ws.Cells[range].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightSteelBlue);

            // The AutoFilter is placed on the given header range so Excel shows filter drop-downs
            // on those cells.
            if (useFilter)
            {
                ws.Cells[range].AutoFilter = true;
            }
        }

        public static void FormatHeader4(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Windows.Media.Color color, bool mergeCells)
        {
            System.Drawing.Color c = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            FormatHeader4(ws, rowStart, colStart, rowEnd, colEnd, c, mergeCells);
        }

        public static void FormatHeader4(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Drawing.Color color, bool mergeCells)
        {
            FormatHeader(ws, rowStart, colStart, rowEnd, colEnd, color, mergeCells);
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Style.Font.Size = 11;
        }

        public static void FormatBold(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd)
        {
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Style.Font.Bold = true;
        }

        public static void FormatHorizontalAlignmentCenter(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd)
        {
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        }

        /// <summary>
        /// Styles a line series with circle markers and the given colour for both the marker
        /// outline and the line itself.
        /// </summary>
        public static void ColorSeries(ExcelLineChartSerie series, System.Windows.Media.Color color)
        {
            var seriesColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            series.Marker = eMarkerStyle.Circle;
            series.MarkerLineColor = seriesColor;
            // Dense series get smaller markers so they do not overlap: 60 values give size 3, 30
            // values give size 5.
            series.MarkerSize = NumberOfItems(series) > 50 ? 3 : 5;
            // only for the border
            series.Border.Fill.Style = eFillStyle.SolidFill;
            series.Border.Fill.Color = seriesColor;
        }

        /// <summary>
        /// The number of values of the series: the cells of its address.
        /// </summary>
        private static int NumberOfItems(ExcelChartSerie series)
        {
            // Counts the cells of the series' value address: a series over B2:B61 covers 60 rows
            // by 1 column, so 60 values.
            var address = new ExcelAddressBase(series.Series);
            return address.Rows * address.Columns;
        }

        /// <summary>
        /// Bars get a solid fill in the given colour and a black outline, so adjacent bars stay
        /// distinct.
        /// </summary>
        public static void ColorSeries(ExcelBarChartSerie series, System.Windows.Media.Color color)
        {
            var seriesColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

            series.Border.Fill.Style = eFillStyle.SolidFill;
            series.Border.Fill.Color = System.Drawing.Color.Black;
            (series.Fill).Style = eFillStyle.SolidFill;
            (series.Fill).Color = seriesColor;
        }

        /// <summary>
        /// Same as the line-series version but sets the marker fill colour rather than only its
        /// outline.
        /// </summary>
        public static void ColorSeries(ExcelScatterChartSerie series, System.Windows.Media.Color color)
        {
            var seriesColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            series.Marker = eMarkerStyle.Circle;
            series.MarkerColor = seriesColor;
            series.MarkerSize = NumberOfItems(series) > 50 ? 3 : 5;
            // only for the border
            series.Border.Fill.Style = eFillStyle.SolidFill;
            series.Border.Fill.Color = seriesColor;
        }


        /// <summary>
        /// cell formatting does not work with row manipulation yet
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="row"></param>
        /// <param name="col"></param>
        /// <param name="color"></param>
        public static void FillCell(OfficeOpenXml.ExcelWorksheet ws, int row, int col, System.Windows.Media.Color color)
        {
            System.Drawing.Color c = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            FillCell(ws, row, col, c);
        }

        /// <summary>
        /// A single cell is treated as a one-cell range, so all fills go through the range overload
        /// below.
        /// </summary>
        public static void FillCell(OfficeOpenXml.ExcelWorksheet ws, int row, int col, System.Drawing.Color color)
        {
            FillCell(ws, row, col, row, col, color);
        }


        public static void FillCell(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Windows.Media.Color color)
        {
            System.Drawing.Color c = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            FillCell(ws, rowStart, colStart, rowEnd, colEnd, c);
        }

        /// <summary>
        /// Fills the range with a solid colour and, for dark colours, switches the font to white
        /// for contrast.
        /// </summary>
        public static void FillCell(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Drawing.Color color)
        {
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Style.Fill.PatternType = ExcelFillStyle.Solid;
            // Brightness is the weighted sum 0.299 R + 0.587 G + 0.114 B; dark green (0, 100, 0)
            // gives 58.7, below 128, so the text turns white, while light grey (200, 200, 200)
            // gives 200 and the font colour is left untouched.
            ws.Cells[range].Style.Fill.BackgroundColor.SetColor(color);

            // change font color to white if background is too dark
            if (0.299 * color.R + 0.587 * color.G + 0.114 * color.B < 128)
                ws.Cells[range].Style.Font.Color.SetColor(System.Drawing.Color.White);
        }

        /// <summary>
        /// Sets a cell as a header, using a [B] Bold font and the given Background color
        /// </summary>
        /// <param name="ws"></param>
        /// <param name="rowStart"></param>
        /// <param name="colStart"></param>
        /// <param name="rowEnd"></param>
        /// <param name="colEnd"></param>
        private static void FormatHeader(OfficeOpenXml.ExcelWorksheet ws, int rowStart, int colStart, int rowEnd, int colEnd, System.Drawing.Color color, bool mergeCells)
        {
            // Common styling for all header levels: bold text and a solid background; callers set
            // the font size afterwards.
            string range = ExcelCellBase.GetAddress(rowStart, colStart, rowEnd, colEnd);
            ws.Cells[range].Style.Font.Bold = true;
            ws.Cells[range].Style.Fill.PatternType = ExcelFillStyle.Solid;
            ws.Cells[range].Style.Fill.BackgroundColor.SetColor(color);
            // When merging, the text is also centred, since a merged block otherwise shows its
            // value at the left edge.
            if (mergeCells)
            {
                ws.Cells[range].Merge = true;
                ws.Cells[range].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            }
        }

        /// <summary>
        /// Dirty method to generate the format based on the zero approximation for the dose.
        /// It counts the decimals of the zero approximate and uses one "0" less.
        /// After that, it will add the "0." for the starting point of the semilogarithmic plot.
        /// zero approximate = 50 -> "0"
        /// zero approximate = 0.05 -> "0.0"
        /// zero approximate = .123 -> "0.00"
        /// </summary>
        /// <param name="doseZeroApproximation"></param>
        /// <returns></returns>
        private static string GetFormatFromDoseZeroApproximation(double doseZeroApproximation)
        {
            // Example traces: 50 is already whole at 10^0, so the count ends at 0, drops to -1 and
            // gives "0"; 0.123 becomes whole at 10^3, the count drops to 2 and gives "0.00".
            string format = "0";
            int zeroCount = 0;
            // The empty-bodied loop finds the smallest power of ten that makes the value whole:
            // for 0.05, 0.05 and 0.5 are not whole but 5 is, so zeroCount stops at 2.
            for (double temp = doseZeroApproximation; temp * Math.Pow(10, zeroCount) != Math.Round(temp * Math.Pow(10, zeroCount)); ++zeroCount) ;
            // One digit fewer than the value's decimal count is used, so 0.05 with two decimals
            // becomes the one-decimal format "0.0".
            --zeroCount;
            // A decimal point is added only when at least one fraction digit follows, so whole
            // numbers and single-decimal values both give plain "0".
            if (zeroCount > 0)
            {
                format += ".";
            }
            for (int i = 0; i < zeroCount; ++i)
            {
                format += "0";
            }

            return format;
        }

        #endregion Methods
    }
}
