/*
 * Non-generic comparer that orders VMTrackedCell objects by name with CommonUtils.AlphanumCompare.
 */
using System.Collections;
using System.Collections.Generic;

using RENRIVAN.Common;
using RENRIVAN.HAL;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class TrackedCellOrderComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            var cellX = x as VMTrackedCell;
            var cellY = y as VMTrackedCell;

            // If either argument is null or not a VMTrackedCell, the pair counts as equal instead
            // of throwing.
            if (cellX == null || cellY == null)
            {
                return 0;
            }
            else
            {
                return CommonUtils.AlphanumCompare(cellX.Name, cellY.Name);
            }

        }
    }
}
