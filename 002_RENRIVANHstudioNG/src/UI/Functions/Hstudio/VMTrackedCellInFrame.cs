namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    using RENRIVAN.HstudioNG.Models.Legacy;
    using RENRIVAN.UIBase;
    using System;
    using System.Linq;
    using System.Windows;

    /// <summary>Tracked cell in frame.</summary>
    public class VMTrackedCellInFrame : VMBase
    {
        private readonly VMTrackedCell mTrackedCell;
        private readonly VMTrackFrame mFrame;
        private readonly TrackedCellInFrameData mData;
        private readonly VMCellTracking mCell;
        private readonly VMTrackingIssue mIssue;
        private readonly string mAgeString;

        /// <summary>Initializes a new instance of the <see cref="VMTrackedCellInFrame"/> class.</summary>
        /// <param name="trackedCell">The tracked cell.</param>
        /// <param name="frame">The frame.</param>
        /// <param name="data">The data.</param>
        public VMTrackedCellInFrame(VMTrackedCell trackedCell, VMTrackFrame frame, TrackedCellInFrameData data)
        {
            this.mTrackedCell = trackedCell;
            this.mFrame = frame;
            this.mData = data;

            // "--" is the placeholder every string property shows when Stats is null. Numeric
            // properties fall back to 0 instead.
            this.mAgeString = "--";
            if (this.mData.Stats != null)
            {
                this.mAgeString = Utilities.Utils.PassedTimeStringHrsMin(TimeSpan.FromSeconds(this.mData.Stats.AgeSeconds));
            }

            if (data.Issue != null)
            {
                this.mIssue = new VMTrackingIssue(data.Issue, this);
            }

            if (data.Cell != null)
            {
                // Matched by reference to the model. The frame's Cells must already hold a view
                // model for data.Cell before this constructor runs.
                this.mCell = frame.Cells.FirstOrDefault(c => c.Model == data.Cell);
                // Links the frame's shared cell view model back to this track, so that cell object
                // now reports this track.
                this.mCell.TrackedCell = trackedCell;
            }
        }

        /// <summary>
        /// Gets previous tracked point.
        /// </summary>
        public VMTrackedCellInFrame PrevTrackedPoint
        {
            // The owning tracked cell finds the neighbouring point, so this point must belong to
            // mTrackedCell.
            get { return this.mTrackedCell.GetPreviousSetFramePoint(this); }
        }

        /// <summary>
        /// Gets next tracked point.
        /// </summary>
        public VMTrackedCellInFrame NextTrackedPoint
        {
            get { return this.mTrackedCell.GetNextSetFramePoint(this); }
        }

        /// <summary>
        /// Gets the tracked Cell
        /// </summary>
        public VMTrackedCell TrackedCell => this.mTrackedCell;

        /// <summary>
        /// Gets the Analysis.
        /// </summary>
        public VMTrackingAnalysis Analysis => this.mTrackedCell.Analysis;

        /// <summary>
        /// Gets the Frame.
        /// </summary>
        public VMTrackFrame Frame
        {
            get { return this.mFrame; }
        }

        /// <summary>
        /// Gets the cell.
        /// </summary>
        public VMCellTracking Cell
        {
            get { return this.mCell; }
        }

        /// <summary>
        /// Gets a value indicating whether the Cell is set
        /// </summary>
        public bool CellIsSet => this.Cell != null;

        /// <summary>
        /// Gets the issue.
        /// </summary>
        public VMTrackingIssue Issue
        {
            get { return this.mIssue; }
        }

        /// <summary>
        /// Gets a value indicating whether a issue exists.
        /// </summary>
        public bool HasIssue => this.mIssue != null;

        /// <summary>
        /// Gets the age.
        /// </summary>
        public int AgeSeconds
        {
            // The cast drops fractional seconds, so 59.9 becomes 59. AgeString is built from the
            // unrounded value.
            get { return (this.mData.Stats == null) ? 0 : (int)this.mData.Stats.AgeSeconds; }
        }

        /// <summary>
        /// Gets the age string.
        /// </summary>
        public string AgeString
        {
            get { return this.mAgeString; }
        }

        /// <summary>
        /// Gets the motility um.
        /// </summary>
        public double MotilityUm
        {
            get { return (this.mData.Stats == null) ? 0 : this.mData.Stats.MotilityUm; }
        }

        /// <summary>
        /// Gets the motility um string.
        /// </summary>
        public string MotilityUmString
        {
            get { return this.mData.Stats == null ? "--" : this.mData.Stats.MotilityUm.ToString("F1"); }
        }

        /// <summary>
        /// Gets the motility speed in um/hour.
        /// </summary>
        public double MotilitySpeedUmPerHour
        {
            // Converts the smoothed per-second speed to per hour. For example, 0.01 um/s × 3600 =
            // 36 um/h.
            get { return (this.mData.Stats == null) ? 0 : this.mData.Stats.MotilitySpeedUmPerSecondSmoothed * 3600; }
        }

        /// <summary>
        /// Gets the motility speed string.
        /// </summary>
        public string MotilitySpeedUmPerHourString
        {
            // This must use the same formula as MotilitySpeedUmPerHour so the text and the number
            // agree.
            get { return (this.mData.Stats == null) ? "--" : (this.mData.Stats.MotilitySpeedUmPerSecondSmoothed * 3600).ToString("F1"); }
        }

        /// <summary>
        /// Gets the migration um.
        /// </summary>
        public double MigrationUm
        {
            get { return (this.mData.Stats == null) ? 0 : this.mData.Stats.MigrationUm; }
        }

        /// <summary>
        /// Gets the migration um string.
        /// </summary>
        public string MigrationUmString
        {
            get { return this.mData.Stats == null ? "--" : this.mData.Stats.MigrationUm.ToString("F1"); }
        }

        /// <summary>
        /// Gets the directness.
        /// </summary>
        public double Directness
        {
            get { return (this.mData.Stats == null) ? 0 : this.mData.Stats.Directness; }
        }

        /// <summary>
        /// Gets the directness string.
        /// </summary>
        public string DirectnessString
        {
            // Directness is shown with two decimals, while the micrometre values use one.
            get { return this.mData.Stats == null ? "--" : this.mData.Stats.Directness.ToString("F2"); }
        }

        /// <summary>
        /// Gets the position um.
        /// </summary>
        public Vector PositionUm
        {
            // Without Stats this returns (0,0), which looks the same as a real position at the
            // origin.
            get { return (this.mData.Stats == null) ? new Vector() : new Vector(this.mData.Stats.PositionUm.X, this.mData.Stats.PositionUm.Y); }
        }

        /// <summary>
        /// Gets the relative position um.
        /// </summary>
        public Vector RelativePositionUm
        {
            get { return (this.mData.Stats == null) ? new Vector() : this.mData.Stats.RelativePositionUm; }
        }

        /// <summary>
        /// Gets the relative family position um.
        /// </summary>
        public Vector RelativeFamilyPositionUm
        {
            get { return (this.mData.Stats == null) ? new Vector() : this.mData.Stats.RelativeFamilyPositionUm; }
        }

        /// <summary>
        /// Ignore the issue.
        /// </summary>
        /// <param name="ignore">If true the issue gets ignored; false otherwise.</param>
        public void IgnoreIssue(bool ignore)
        {
            // If there is no issue, nothing happens.
            if (this.mIssue != null)
            {
                var analysis = this.TrackedCell.Analysis.Model as TrackingAnalysis;
                // The ignore flag is stored on the analysis model, keyed by tracked cell, frame
                // and issue. mIssue is readonly, so HasIssue stays true after ignoring.
                analysis.SetIssueIgnoreStatus(this.TrackedCell.Model, this.Frame.Model, this.mIssue.Model, ignore);
            }
        }
    }
}
