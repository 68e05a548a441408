using System;
using System.Collections.Generic;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// One snapshot of a tracking analysis that UndoManager.Commit takes and Undo restores: the
    /// frames by GUID, the tracker's result, and copies of the corrections and ignored issues.
    /// </summary>
    public class UndoObject
    {
        public string AnalysisName { get; set; }
        public bool IncludeEdgeCells { get; set; }
        public List<Guid> FrameGuids { get; } = new List<Guid>();
        public TrackResult TrackingResult { get; set; }
        public List<TrackCorrection> Corrections { get; set; }
        public List<IgnoredIssue> IgnoredIssues { get; set; }
        public bool HasUnsavedChanges { get; set; }
    }
}
