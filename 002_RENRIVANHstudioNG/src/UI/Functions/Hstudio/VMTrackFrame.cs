namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    using RENRIVAN.HstudioNG.Models.Legacy;
    using RENRIVAN.HstudioNG.UI.Framework.Legacy;
    using System.Collections.Generic;

    /// <summary>The vm track frame.</summary>
    public class VMTrackFrame : VMFrame
    {
        /// <summary>
        /// Starts empty, so Cells is not null before a set. Replacing the list goes through
        /// SetProperty, but adding to the existing list does not. VMTrackedCellInFrame looks cells
        /// up here, so the list must be filled first.
        /// </summary>
        private List<VMCellTracking> mCells = new List<VMCellTracking>();
        private int mTimeIndex;
        private double mPassedTimeSeconds;
        private string mPassedTimeString;

        /// <summary>Initializes a new instance of the <see cref="VMTrackFrame"/> class.</summary>
        /// <param name="model">The model.</param>
        public VMTrackFrame(ModelFrame model)
            : base(model)
        {
        }

        /// <summary>
        /// Gets or sets the Cells.
        /// </summary>
        public List<VMCellTracking> Cells
        {
            get { return this.mCells; }
            set { this.SetProperty(ref this.mCells, value, nameof(this.Cells)); }
        }

        /// <summary>
        /// Gets or sets the time index.
        /// </summary>
        public int TimeIndex
        {
            get { return this.mTimeIndex; }
            set { this.SetProperty(ref this.mTimeIndex, value, nameof(this.TimeIndex)); }
        }

        /// <summary>
        /// Gets the passed time in seconds.
        /// </summary>
        public double PassedTimeSeconds
        {
            get { return this.mPassedTimeSeconds; }

            // Only UpdatePassedTimeProperties sets this, so it stays 0 until that runs.
            private set
            {
                this.SetProperty(ref this.mPassedTimeSeconds, value, nameof(this.PassedTimeSeconds));
            }
        }

        /// <summary>
        /// Gets the passed time string.
        /// </summary>
        public string PassedTimeString
        {
            get { return this.mPassedTimeString; }

            private set
            {
                this.SetProperty(ref this.mPassedTimeString, value, nameof(this.PassedTimeString));
            }
        }

        /// <summary>
        /// Update properties regarding passed time.
        /// </summary>
        /// <param name="referenceFrame">Frame defining the zero time point.</param>
        public void UpdatePassedTimeProperties(VMTrackFrame referenceFrame)
        {
            // The reference frame is time zero, and frames created before it get negative values.
            // For example, a frame created 1 h 30 min after the reference gives 5400.
            this.PassedTimeSeconds = (this.Model.CreateDateTime - referenceFrame.Model.CreateDateTime).TotalSeconds;
            // Uses the same difference as PassedTimeSeconds, so the two properties always describe
            // the same interval.
            this.PassedTimeString = Utilities.Utils.PassedTimeStringHrsMin(this.Model.CreateDateTime - referenceFrame.Model.CreateDateTime);
        }
    }
}
