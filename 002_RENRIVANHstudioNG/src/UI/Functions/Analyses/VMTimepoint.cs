using System;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Utilities;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// A timepoint with the time passed since the first timepoint of its timeline.
    /// </summary>
    public class VMTimepoint : VMBase
    {
        public Timepoint Model { get; }

        public int Index => Model.Index;

        public DateTime Time => Model.Time;

        public TimeSpan PassedTime { get; }

        /// <summary>
        /// For example, 1 h 30 min after the first timepoint.
        /// </summary>
        public string PassedTimeString => PassedTime.PassedTimeStringHrsMin();

        public VMTimepoint(Timepoint timepoint, Timepoint first)
        {
            Model = timepoint;
            PassedTime = timepoint.Time - first.Time;
        }
    }
}
