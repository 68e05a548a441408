/*
 * Holds the frame, cell list and hovered cell for an image view, and turns clicks on it into
 * CellClicked events. ImageClickCommand accepts a three-element array whose first element is the
 * right-click flag and whose third is the clicked cell. Any other shape is ignored, and nothing
 * fires without subscribers.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMCellImageViewer : NotifyPropertyBase
    {
        #region Events
        public event Action<VMCellTracking, bool> CellClicked;
        #endregion

        #region Properties
        List<VMCellTracking> mCells = new List<VMCellTracking>();

        VMTrackFrame mFrame;
        public VMTrackFrame Frame
        {
            get => mFrame;
            set => SetProperty(ref mFrame, value);
        }

        public List<VMCellTracking> Cells
        {
            get => mCells;
            set => SetProperty(ref mCells, value);
        }

        VMCell mHoverCell;
        public VMCell HoverCell
        {
            get => mHoverCell;
            set => SetProperty(ref mHoverCell, value);
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each read creates a new command instance.
        /// </summary>
        public RelayCommand ImageClickCommand => new RelayCommand(p =>
        {
            if (p is object[] parms && parms.Length == 3)
            {
                if (parms[0] is bool rightClick)
                {
                    if (parms[2] is VMCellTracking cell)
                    {
                        CellClicked?.Invoke(cell, rightClick);
                    }
                }
            }
        });
        #endregion
    }
}
