/*
 * Decides whether two CellTrack objects describe the same track: both must agree on Disappears and
 * Divides, have equally long Track lists, and pair up step by step with the same frame ID and
 * cells that ModelCell.IsMatchingModelCells accepts.
 */
using System;
using System.Linq;
using System.Windows;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class TrackingCorrectionsHelper
    {
        /// <summary>
        /// Compares if two tracks are the same taking into account entire tracking tree
        /// </summary>
        /// <param name="track1">Track 1</param>
        /// <param name="track2">Track 2</param>
        /// <returns></returns>
        public static bool SameTrack(CellTrack track1, CellTrack track2)
        {
            bool result = true;
            if (track1.Disappears == track2.Disappears && track1.Divides == track2.Divides)
            {
                if (track1.Track.Count == track2.Track.Count)
                {
                    // Steps are compared by index, so the same steps in another order count as
                    // different, and the loop stops at the first mismatch.
                    for (int i = 0; i < track1.Track.Count; ++i)
                    {
                        ModelCell cell1 = track1.Track[i].Cell;
                        ModelCell cell2 = track2.Track[i].Cell;

                        ModelFrame frame1 = track1.Track[i].Frame;
                        ModelFrame frame2 = track2.Track[i].Frame;

                        if (frame1.ID != frame2.ID || !ModelCell.IsMatchingModelCells(cell1, cell2))
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else
                    result = false;
            }
            else
                result = false;

            return result;
        }
    }
}
