/*
 * Builds a table of per-frame cell counts for display, with one row per included source frame
 * holding frame number, colour, group and total cell count, followed by one column per enabled
 * label with that label's region count and its share of the total. BuildColumnCollection stores
 * the labels, frames and region counts in fields, and the private builders read those fields. When
 * there are no labels, or no frames, the result is an empty DataColumnCollection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class DataColumnBuilderVM : VMBase, IDisposable
    {
        #region Private data member
        /// <summary>
        /// Per-frame, per-region cell counts, sorted by frame and then region. A call that passes
        /// no counts leaves the previous value in place.
        /// </summary>
        List<CellInFrameRegion> mCellPrFrame = new List<CellInFrameRegion>();
        private ObservableCollection<VMLabel> mLabels;
        private ObservableCollection<VMDataAnalysisFrame> mSourceFrames;
        #endregion
        #region Constructor
        /// <summary>
        /// Starts with empty collections, so HasRegion is false until BuildColumnCollection
        /// supplies labels.
        /// </summary>
        public DataColumnBuilderVM() 
        {
            mLabels = new ObservableCollection<VMLabel>();
            mSourceFrames = new ObservableCollection<VMDataAnalysisFrame>();
        }
        #endregion
        #region override
        /// <summary>
        /// Titles of the four fixed columns. Their order matches the values GetCurrentFrameData
        /// returns, with a blank title over the colour column.
        /// </summary>
        private List<string> GetCurrentStaticHeader()
        {
            return new List<string>
            {
            "FRAME", "  ", "GROUP","TOTAL # CELLS",
            };
        }
        /// <summary>
        /// Builds the first four values of one frame's row. GetNumberOfCellInFrame reads position 0
        /// as the frame number and position 3 as the total cell count, so reordering these values
        /// breaks its lookup.
        /// </summary>
        private List<Object> GetCurrentFrameData(int index)
        {
            int frame = mSourceFrames[index].Number;
            string color = mSourceFrames[index].ColorBrush.ToString();
            string group = mSourceFrames[index].Group.Name;
            int totalNrCell = mSourceFrames[index].Cells.Count;
            return new List<Object>
            {
            frame, color, group, totalNrCell,
            };
        }
        #endregion
        #region Public method and its helper
        public DataColumnCollection BuildColumnCollection(ObservableCollection<VMLabel> labels,
            ObservableCollection<VMDataAnalysisFrame> sourceFrames,List<CellInFrameRegion> cellPrFrame)
        {
            // A null or empty list keeps the counts stored by an earlier call instead of clearing
            // them.
            if(cellPrFrame != null && cellPrFrame.Count > 0)
            {
                mCellPrFrame = cellPrFrame.OrderBy(c => c.FrameNr).ThenBy(c => c.RegionNr).ToList();
            }
            mLabels = labels;
            mSourceFrames = sourceFrames;
            return UpdateColumnCollections();
        }

        /// <summary>
        /// A null label collection counts as no region, because the lifted comparison with null is
        /// false.
        /// </summary>
        public bool HasRegion => mLabels?.Count > 0;

        private DataColumnCollection UpdateColumnCollections()
        {
            DataColumnCollection columnCollection = new DataColumnCollection();
            if (HasRegion)
            {
                return BuildRegionHeaderAndData(columnCollection);
            }
            return columnCollection;
        }

        private DataColumnCollection BuildRegionHeaderAndData(DataColumnCollection columnColection)
        {
            List<string> extendedHeader = new List<string>();
            List<object> rowDataList = new List<object>();
            if (mSourceFrames?.Count > 0)
            {
                if (mSourceFrames.Count > 0)
                {
                    columnColection.Header.AddRange(GetCurrentStaticHeader());
                    // Counts only included frames, which matches the rows added below, since the
                    // loop skips excluded frames.
                    columnColection.RowCount = mSourceFrames.Count(f => f.Included);
                    bool isTitleAddedToHeader = false;
                    bool isLablesEnabled = false;
                    bool isSecondStep = false;
                    // Every frame uses the same labels, so the first included frame with any
                    // enabled label adds the label titles and colours. isSecondStep then stops
                    // later frames from adding them again.
                    for (int i = 0; i < mSourceFrames.Count; i++)
                    {
                        List<string> currentExtendedHeader = new List<string>();
                        List<object> currentExtendedRowDataList = new List<object>();
                        if (mSourceFrames[i].Included)
                        {
                            rowDataList = GetCurrentFrameData(i);
                            if (mLabels?.Count() > 0)
                            {
                                for (int j = 0; j < mLabels.Count; j++)
                                {
                                    isLablesEnabled = mLabels[j].Enabled;
                                    //DO NOT ADD anything to table if none of the labels are enabled
                                    if (isLablesEnabled)
                                    {
                                        isTitleAddedToHeader = false;
                                        //Only add heading to header once, but do not add header until ONE label is enabled
                                        if (!isSecondStep)
                                        {
                                            extendedHeader.Add($"# CELLS/{mLabels[j].Name}");
                                            columnColection.LabelColor.Add(mLabels[j].ColorBrush);
                                            isTitleAddedToHeader = true;
                                        }

                                        string cellValue = GetNumberOfCellInFrame(rowDataList, mLabels[j].Model.RegionNr);
                                        currentExtendedRowDataList.Add(cellValue);
                                    }
                                }

                                // This is true on the first frame that has an enabled label and on
                                // every later frame once isSecondStep is set. When no label is
                                // enabled, the extended list is empty and nothing is appended.
                                if (isLablesEnabled || isTitleAddedToHeader || isSecondStep)
                                {
                                    if (currentExtendedRowDataList != null && currentExtendedRowDataList.Count > 0)
                                    {
                                        rowDataList.AddRange(currentExtendedRowDataList);
                                    }
                                    if (isTitleAddedToHeader)
                                    {
                                        isSecondStep = true;
                                    }
                                }
                            }
                            columnColection.Data.Add(rowDataList.ToArray());
                        }
                    }
                    // Label titles are appended after the loop, so they follow the four fixed
                    // titles in the same order as the values in each row.
                    columnColection.Header.AddRange(extendedHeader.ToList());
                }
            }
            return columnColection;
        }

        /// <summary>
        /// Formats a region count as the count plus its percentage of the frame total, so 12 cells
        /// of 48 gives 12 (25.00%). A frame and region pair with no entry gives 0 (0.00%), while an
        /// entry whose count or total is zero gives an empty string.
        /// </summary>
        private String GetNumberOfCellInFrame(List<object> rowDataList, int regionNr)
        {
            Double percentage = 0;
            String cellValue = string.Empty;
            int totalNrOfCells = (int)rowDataList.ElementAt(3);
            int numberOfCell = 0;
            // Takes the first matching entry. OrderBy is stable, so duplicate entries keep their
            // incoming order.
            int index = mCellPrFrame.FindIndex(c => c.FrameNr == (int)rowDataList.ElementAt(0) && c.RegionNr == regionNr);
            if(index != -1)
            {
                numberOfCell = mCellPrFrame.ElementAt(index).NumberOfCell;
                if (numberOfCell > 0 && totalNrOfCells > 0)
                {
                    percentage = ((Double)numberOfCell / totalNrOfCells) * 100;
                    cellValue = numberOfCell.ToString() + " (" + percentage.ToString("F2") + "%)";
                }
            }
            else cellValue = numberOfCell.ToString() + " (" + percentage.ToString("F2") + "%)";
            
            return cellValue;
        }
        #endregion

        #region Disposable
        /// <summary>
        /// Releases nothing, because the method has no body.
        /// </summary>
        public void Dispose()
        {

        }
        #endregion
    }
}
