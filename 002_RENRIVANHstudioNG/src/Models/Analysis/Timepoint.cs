using System;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// One step of an experiment's time plan: its index and when its first frame was captured.
    /// A value type, so equal index and time compare equal (timepoints key dictionaries).
    /// </summary>
    public struct Timepoint
    {
        public int Index { get; set; }
        public DateTime Time { get; set; }
    }
}
