/*
 * Writes a workbook as an XML spreadsheet file in the urn:schemas-microsoft-com:office:spreadsheet
 * format. Callers fill nested Workbook, Worksheet and Column objects, which store cells sparsely
 * by column and then by row. WriteWorkbook walks every sheet from row 0 to LastRow and column 0 to
 * LastColumn, writing empty string cells for gaps. The writing methods share one XmlTextWriter and
 * must run in order: BeginWorkbook, then for each sheet BeginWorksheet, rows built with BeginRow,
 * WriteCell and EndRow, then EndWorksheet, and finally EndWorkbook to close the file.
 * AdjustWorksheetNames is a separate static helper that truncates sheet titles and makes them
 * distinct.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using RENRIVAN.Common;
using System.Collections;

namespace RENRIVAN.HstudioNG.Utilities.ExcelExport
{
    /// <summary>
    /// XML Format for creating Excel workbooks
    /// http://msdn.microsoft.com/en-us/library/aa140066(office.10).aspx
    /// </summary>
    public class ExcelXML
    {
        /// <summary>
        /// Path of the output file; BeginWorkbook creates or overwrites it, and DeleteXMLFile
        /// removes it when the path is non-empty.
        /// </summary>
        public string mFileName;
        /// <summary>
        /// Shared writer created by BeginWorkbook and closed by EndWorkbook or DeleteXMLFile; every
        /// other writing method needs it open and positioned inside the element its caller left
        /// open.
        /// </summary>
        XmlTextWriter mXmlWriter;
        /// <summary>
        /// In-memory sheets collected by AddWorksheet and serialized only by WriteWorkbook; the
        /// low-level Begin and End methods do not touch it.
        /// </summary>
        Workbook mWorkbook;

        /// <summary>
        /// Only records the path and creates an empty workbook; no file is touched until
        /// BeginWorkbook.
        /// </summary>
        public ExcelXML(string fileName)
        {
            mFileName = fileName;
            mWorkbook = new Workbook();
        }

        public void AddWorksheet(Worksheet worksheet)
        {
            mWorkbook.AddWorksheet(worksheet);
        }

        /// <summary>
        /// Serializes every added worksheet in insertion order in one pass, opening and closing the
        /// file itself. Rows with an index below FreezePanelNbrRows get the header style, and
        /// GetColumnWidths supplies one width per column index up to LastColumn.
        /// </summary>
        public void WriteWorkbook()
        {      
            BeginWorkbook();
            
            foreach (var worksheet in mWorkbook.Worksheets)
            {
                var widths = worksheet.GetColumnWidths();
                BeginWorksheet(worksheet.Title, worksheet.FreezePanelNbrRows, widths.ToArray());

                // Both bounds are inclusive and start at 0, so an empty sheet (LastRow and
                // LastColumn both 0) still yields one row with one blank cell, and a sheet whose
                // furthest cell is at row 2, column 3 yields 3 rows of 4 cells.
                for (int r = 0; r <= worksheet.LastRow; r++)
                {
                    BeginRow(r < worksheet.FreezePanelNbrRows);

                    for (int c = 0; c <= worksheet.LastColumn; c++)
                    {
                        // Cells are sparse, so a missing column or row entry becomes an empty
                        // string cell, which keeps later cells in their column positions.
                        if (worksheet.Columns.ContainsKey(c) && worksheet.Columns[c].Rows.ContainsKey(r))
                        {
                            var value = worksheet.Columns[c].Rows[r];
                            // Dispatches on the boxed runtime type: int, float and double become
                            // Number cells, null and strings become String cells, and any other
                            // type is written through its ToString text.
                            if (value is int)
                                WriteCell((int)value);
                            else if (value is float)
                            {
                                // NaN is turned into an empty cell here, so from this loop
                                // WriteCell(float) reaches its =NA() branch only for infinities;
                                // the double branch below works the same way.
                                if (!float.IsNaN((float)value))
                                    WriteCell((float)value);
                                else WriteCell("");
                            }
                            else if (value is double)
                            {
                                if (!double.IsNaN((double)value))
                                    WriteCell((double)value);
                                else WriteCell("");
                            }
                            else if (value is string || value == null)
                                WriteCell((string)value);
                            else
                                WriteCell(value.ToString());
                        }
                        else
                            WriteCell("");
                    }

                    EndRow();
                }

                EndWorksheet();
            }

            EndWorkbook();
        }

        /// <summary>
        /// Creates or overwrites the file and writes the XML declaration, the mso-application
        /// processing instruction that marks the file for opening by Excel, the Workbook root with
        /// its namespace declarations, the window settings and the shared style table. The Workbook
        /// element stays open until EndWorkbook.
        /// </summary>
        public void BeginWorkbook()
        {
            mXmlWriter = new System.Xml.XmlTextWriter(mFileName, null);
            mXmlWriter.Formatting = System.Xml.Formatting.Indented;

            mXmlWriter.WriteStartDocument();
            mXmlWriter.WriteRaw("\r\n<?mso-application progid=\"Excel.Sheet\"?>");

            mXmlWriter.WriteStartElement("Workbook");
            mXmlWriter.WriteAttributeString("xmlns", "urn:schemas-microsoft-com:office:spreadsheet");
            mXmlWriter.WriteAttributeString("xmlns:o", "urn:schemas-microsoft-com:office:office");
            mXmlWriter.WriteAttributeString("xmlns:x", "urn:schemas-microsoft-com:office:excel");
            mXmlWriter.WriteAttributeString("xmlns:ss", "urn:schemas-microsoft-com:office:spreadsheet");
            mXmlWriter.WriteAttributeString("xmlns:html", "http://www.w3.org/TR/REC-html40");

            // Document properties
            mXmlWriter.WriteStartElement("DocumentProperties", "urn:schemas-microsoft-com:office:office");
            // WriteFullEndElement writes an explicit closing tag, giving an empty
            // DocumentProperties element rather than a self-closed one.
            mXmlWriter.WriteFullEndElement();

            // Workbook window settings
            mXmlWriter.WriteStartElement("ExcelWorkbook", "urn:schemas-microsoft-com:office:excel");
            // Fixed window position and size values, written the same for every workbook.
            mXmlWriter.WriteElementString("WindowHeight", "5325");
            mXmlWriter.WriteElementString("WindowWidth", "14175");
            mXmlWriter.WriteElementString("WindowTopX", "120");
            mXmlWriter.WriteElementString("WindowTopY", "30");
            mXmlWriter.WriteElementString("ProtectStructure", "False");
            mXmlWriter.WriteElementString("ProtectWindows", "False");
            mXmlWriter.WriteEndElement();

            // Styles
            mXmlWriter.WriteStartElement("Styles");

            // Default style named Normal: Calibri 11 in black, bottom-aligned, for cells that
            // reference no other style.
            mXmlWriter.WriteStartElement("Style");
            mXmlWriter.WriteAttributeString("ss:ID", "Default");
            mXmlWriter.WriteAttributeString("ss:Name", "Normal");
            mXmlWriter.WriteStartElement("Alignment");
            mXmlWriter.WriteAttributeString("ss:Vertical", "Bottom");
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteStartElement("Borders");
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteStartElement("Font");
            mXmlWriter.WriteAttributeString("ss:FontName", "Calibri");
            mXmlWriter.WriteAttributeString("x:Family", "Swiss");
            mXmlWriter.WriteAttributeString("ss:Size", "11");
            mXmlWriter.WriteAttributeString("ss:Color", "#000000");
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteStartElement("Interior");
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteStartElement("NumberFormat");
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteStartElement("Protection");
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();

            mXmlWriter.WriteStartElement("Style");
            mXmlWriter.WriteAttributeString("ss:ID", "sStandard");
            mXmlWriter.WriteStartElement("Font");
            mXmlWriter.WriteAttributeString("ss:Color", "#000000");
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();

            // sHeader is bold with a solid #DDE9F7 fill; BeginRow applies it to the first
            // FreezePanelNbrRows rows that WriteWorkbook writes.
            mXmlWriter.WriteStartElement("Style");
            mXmlWriter.WriteAttributeString("ss:ID", "sHeader");
            mXmlWriter.WriteStartElement("Font");
            mXmlWriter.WriteAttributeString("ss:Bold", "1");
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteStartElement("Interior");
            mXmlWriter.WriteAttributeString("ss:Color", "#DDE9F7");
            mXmlWriter.WriteAttributeString("ss:Pattern", "Solid");
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();

            // Closes Styles; the Workbook root stays open for the worksheets.
            mXmlWriter.WriteEndElement();
        }

        /// <summary>
        /// WriteEndDocument closes any elements still open, including Workbook, and Close flushes
        /// and releases the file.
        /// </summary>
        public void EndWorkbook()
        {
            mXmlWriter.WriteEndDocument();
            mXmlWriter.Close();
        }

        /// <summary>
        /// Opens a Worksheet and its Table and leaves both open for rows until EndWorksheet. A
        /// positive repeatFirstNumberOfRows emits freeze settings that split the sheet below that
        /// many rows; for 2, SplitHorizontal and TopRowBottomPane are both 2. Each columnWidths
        /// entry becomes one ss:Column element, in order, so entry 0 sets the first column.
        /// </summary>
        public void BeginWorksheet(string name, int repeatFirstNumberOfRows = 0, int[] columnWidths = null)
        {
            mXmlWriter.WriteStartElement("Worksheet");
            mXmlWriter.WriteAttributeString("ss:Name", name);

            if (repeatFirstNumberOfRows > 0)
            {
                mXmlWriter.WriteStartElement("WorksheetOptions");
                // WorksheetOptions declares its own default namespace, so its child elements are
                // read in the excel namespace.
                mXmlWriter.WriteAttributeString("xmlns", "urn:schemas-microsoft-com:office:excel");

                mXmlWriter.WriteStartElement("FreezePanes");
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteStartElement("FrozenNoSplit");
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteStartElement("SplitHorizontal");
                mXmlWriter.WriteValue(repeatFirstNumberOfRows.ToString());
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteStartElement("TopRowBottomPane");
                mXmlWriter.WriteValue(repeatFirstNumberOfRows.ToString());
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteStartElement("ActivePane");
                mXmlWriter.WriteValue("2");
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteStartElement("Panes");
                mXmlWriter.WriteStartElement("Pane");
                mXmlWriter.WriteStartElement("Number");
                mXmlWriter.WriteValue("1");
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteStartElement("Pane");
                mXmlWriter.WriteStartElement("Number");
                mXmlWriter.WriteValue("2");
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteEndElement();
                mXmlWriter.WriteEndElement();

                // Closes WorksheetOptions, so the Table opened below is its sibling inside
                // Worksheet.
                mXmlWriter.WriteEndElement();
            }

            mXmlWriter.WriteStartElement("Table");

            if (columnWidths != null)
            {
                foreach (var width in columnWidths)
                {
                    mXmlWriter.WriteStartElement("ss:Column");
                    mXmlWriter.WriteAttributeString("ss:Width", width.ToString());
                    mXmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Closes Table and then Worksheet, so every row opened with BeginRow must already be
        /// closed with EndRow, or the wrong elements are closed.
        /// </summary>
        public void EndWorksheet()
        {
            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Opens a Row that stays open for WriteCell calls until EndRow; header rows reference the
        /// sHeader style defined in BeginWorkbook.
        /// </summary>
        public void BeginRow(bool header = false)
        {
            mXmlWriter.WriteStartElement("Row");

            if (header)
            {
                mXmlWriter.WriteAttributeString("ss:StyleID", "sHeader");
            }
        }

        public void EndRow()
        {
            mXmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Every WriteCell overload writes one Cell with one Data child and closes both, so it must
        /// be called between BeginRow and EndRow. A null string is written as a single space, while
        /// an empty string gives an empty Data element.
        /// </summary>
        public void WriteCell(string value)
        {
            mXmlWriter.WriteStartElement("Cell");
            mXmlWriter.WriteStartElement("Data");

            mXmlWriter.WriteAttributeString("ss:Type", "String");
            mXmlWriter.WriteString(value != null ? value : " ");

            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();
        }

        public void WriteCell(int value)
        {
            mXmlWriter.WriteStartElement("Cell");
            mXmlWriter.WriteStartElement("Data");

            mXmlWriter.WriteAttributeString("ss:Type", "Number");
            mXmlWriter.WriteString(value.ToString());

            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();
        }

        public void WriteCell(float value)
        {
            // NaN and infinities are not written as numbers; they go through the string overload,
            // giving a String cell that holds the text =NA().
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                WriteCell("=NA()");
                return;
            }

            mXmlWriter.WriteStartElement("Cell");
            mXmlWriter.WriteStartElement("Data");

            mXmlWriter.WriteAttributeString("ss:Type", "Number");
            // ToString uses the current culture, which may use a comma as the decimal separator;
            // swapping it for a dot gives the form the file uses, so 3,5 becomes 3.5.
            var stringValue = value.ToString();
            stringValue = stringValue.Replace(',', '.');
            mXmlWriter.WriteString(stringValue);

            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();
        }

        public void WriteCell(double value)
        {
            // Same handling as the float overload: NaN or an infinity becomes a String cell that
            // holds =NA().
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                WriteCell("=NA()");
                return;
            }

            mXmlWriter.WriteStartElement("Cell");
            mXmlWriter.WriteStartElement("Data");

            mXmlWriter.WriteAttributeString("ss:Type", "Number");
            // Culture-formatted text with any comma swapped for a dot, as in the float overload;
            // 1234,75 becomes 1234.75.
            var stringValue = value.ToString();
            stringValue = stringValue.Replace(',', '.');
            mXmlWriter.WriteString(stringValue);

            mXmlWriter.WriteEndElement();
            mXmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Applies the rules of Excel to unique the names of all worksheet.
        /// </summary>
        /// <param name="names"></param>
        /// <returns></returns>
        public static List<string> AdjustWorksheetNames(IEnumerable<string> names)
        {
            // Returns one name per input, in input order; each is compared against all earlier
            // results, case-sensitively through Equals.
            var adjustedNames = new List<string>();          
            foreach (var name in names)
            {
                // The characters :\/?*[] are handed to RemoveIllegalChars with an empty
                // replacement, and the result is cut to at most 31 characters.
                var newName = name.RemoveIllegalChars(":\\/?*[]", "");
                if (newName.Length > 31)
                    newName = newName.Substring(0, 31);

                var uniqueName = newName;
                var iCounter = 1;

                // Loops until uniqueName matches no earlier result. On each clash it tries newName
                // plus " (n)", with n counting up from 1, and trims newName so the total stays
                // within 31 characters. Inputs A, A, A give A, A (1) and A (2); a clashing
                // 31-character name keeps its first 27 characters before " (1)".
                while (true)
                {
                    // Backward linear scan; i ends below 0 only when no earlier result equals
                    // uniqueName.
                    int i = adjustedNames.Count - 1;
                    while ((i >= 0) && (!adjustedNames[i].Equals(uniqueName)))
                        i--;

                    if (i < 0)
                        break;

                    var suffic = " (" + iCounter.ToString() + ")";
                    uniqueName = newName.Substring(0, Math.Min(31 - suffic.Length, newName.Length)) + suffic;
                    iCounter++;
                }

                adjustedNames.Add(uniqueName);
            }
            
            return adjustedNames;
        }

        /// <summary>
        /// Closes the writer if it is still open so the file can be deleted, then deletes mFileName
        /// when it has at least one character; it reads mXmlWriter, so BeginWorkbook must have run
        /// first.
        /// </summary>
        public void DeleteXMLFile()
        {
            if (mXmlWriter.WriteState != WriteState.Closed)
                mXmlWriter.Close();
            
            if (mFileName.Count() > 0)
                File.Delete(mFileName);
        }

        /// <summary>
        /// Ordered list of sheets; WriteWorkbook emits them in the order AddWorksheet added them.
        /// </summary>
        public class Workbook
        {
            public List<Worksheet> Worksheets { get; private set; }

            public Workbook()
            {
                Worksheets = new List<Worksheet>();
            }

            public void AddWorksheet(Worksheet worksheet)
            {
                Worksheets.Add(worksheet);
            }
        }

        /// <summary>
        /// Sparse cell store keyed first by column index and then by row index, both zero-based.
        /// LastColumn and LastRow only grow, tracking the largest indices seen, and they bound the
        /// grid that WriteWorkbook walks.
        /// </summary>
        public class Worksheet
        {
            public Dictionary<int, Column> Columns { get; set; }
            public string Title { get; set; }
            public int FreezePanelNbrRows { get; set; }
            public int LastColumn { get; private set; }
            public int LastRow { get; private set; }
            public int DefaultColumnWidth { get; set; }

            /// <summary>
            /// defaultColumnWidth, 120 unless given, supplies the width for columns never created
            /// and for columns that AddCell creates with colWidth 0.
            /// </summary>
            public Worksheet(string title, int freezePanelNbrRows = 0, int defaultColumnWidth = 120)
            {
                Title = title;
                FreezePanelNbrRows = freezePanelNbrRows;
                DefaultColumnWidth = defaultColumnWidth;
                Columns = new Dictionary<int, Column>();
                LastColumn = 0;
            }

            /// <summary>
            /// Creates the column on first use, taking colWidth or, when that is 0,
            /// DefaultColumnWidth; later calls leave the width alone, so AddCell(0, 1, x, 80) then
            /// AddCell(1, 1, y, 200) keeps column 1 at 80. Writing the same row and column again
            /// replaces the earlier value.
            /// </summary>
            public void AddCell(int rowNbr, int colNbr, object value, int colWidth = 0)
            {
                if (!Columns.ContainsKey(colNbr))
                {
                    var newColumn = new Column();
                    newColumn.Width = colWidth != 0 ? colWidth : DefaultColumnWidth;
                    Columns.Add(colNbr, newColumn);
                }
                Columns[colNbr].Rows[rowNbr] = value;

                LastColumn = colNbr > LastColumn ? colNbr : LastColumn;
                LastRow = rowNbr > LastRow ? rowNbr : LastRow;
            }

            /// <summary>
            /// Unlike AddCell, this overwrites the width of an existing column. It extends
            /// LastColumn but not LastRow, so setting a width on column 5 of an otherwise empty
            /// sheet yields one row of six blank cells.
            /// </summary>
            public void SetColumnWidth(int column, int width)
            {
                if (!Columns.ContainsKey(column))
                {
                    Columns.Add(column, new Column());
                }
                Columns[column].Width = width;

                LastColumn = column > LastColumn ? column : LastColumn;
            }

            /// <summary>
            /// Returns LastColumn + 1 widths, one per column index, using DefaultColumnWidth for
            /// gaps. With LastColumn 2, column 0 at 80, column 2 at 150 and a default of 120, the
            /// result is 80, 120, 150.
            /// </summary>
            public List<int> GetColumnWidths()
            {
                var widths = new List<int>();
                for (int i = 0; i <= LastColumn; i++)
                {
                    if (Columns.ContainsKey(i))
                    {
                        widths.Add(Columns[i].Width);
                    }
                    else
                    {
                        widths.Add(DefaultColumnWidth);
                    }
                }
                return widths;
            }
        }

        /// <summary>
        /// Holds one column's width and its values keyed by row index; a value may be null, which
        /// WriteWorkbook writes as a String cell holding a single space.
        /// </summary>
        public class Column
        {
            public Dictionary<int, object> Rows { get; set; }
            public int Width { get; set; }

            public Column()
            {
                Rows = new Dictionary<int, object>();
            }
        }

        /// <summary>
        /// Write a worksheet into the workbook
        /// Example: worksheetDictionary[row][column] = value
        /// </summary>
        /// <param name="worksheetDictionary"></param>
        public void WriteWorksheet(Dictionary<int, Dictionary<int, object>> worksheetDictionary, string name, int repeatFirstNumberOfRows = 0, int[] columnWidths = null)
        {

        }
    }
}
