/*
 * Lets the user trim an experiment's time range by choosing lower and upper timepoint indices,
 * then deletes the timepoints outside that range. OnEdit builds the timeline from all frames,
 * groups the frames by time index, and sets the range to cover every timepoint. Each index change
 * recomputes the frame count and a proportional storage estimate. HasChanges and
 * GetTimepointsToDelete both compare the range with the full list. When timepoints would be
 * removed, OnSave asks for two confirmations, and SaveAsync deletes every experiment analysis
 * before asking the experiment view to drop those timepoints.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.HstudioNG.Utilities;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
	public class VMSettingsBlockTrimTime : VMSettingsBlock
	{
		// Fields
		private Models.Analysis.Timeline mExperimentTimeline;

		/// <summary>
		/// Starts as a single placeholder, so the index-based properties work before OnEdit fills
		/// it.
		/// </summary>
		private List<VMTimepoint> mTimepoints;
		private int mLowerTimepointIndex;
		private int mUpperTimepointIndex;
		private int mNoOfFrames;
		private string mEstimatedStorageSizeString;

		/// <summary>
		/// This is 0 before OnEdit; with 10 timepoints it is 9.
		/// </summary>
		public int HighestTimepointIndex => mTimepoints.Count - 1;

		public int LowerTimepointIndex
		{
			get { return mLowerTimepointIndex; }
			// HandleRangeUpdated runs only when SetProperty reports a change.
			set { if (SetProperty(ref mLowerTimepointIndex, value)) HandleRangeUpdated(); }
		}

		public int UpperTimepointIndex
		{
			get { return mUpperTimepointIndex; }
			set { if (SetProperty(ref mUpperTimepointIndex, value)) HandleRangeUpdated(); }
		}

		public VMTimepoint LowerTimepoint { get { return mTimepoints[mLowerTimepointIndex]; } }

		public VMTimepoint UpperTimepoint { get { return mTimepoints[mUpperTimepointIndex]; } }

		/// <summary>
		/// Elapsed time between the two selected timepoints, formatted in hours and minutes.
		/// </summary>
		public string DurationString { get { return Utils.PassedTimeStringHrsMin(UpperTimepoint.Time - LowerTimepoint.Time); } }

        /// <summary>
        /// An inclusive count: lower 2 and upper 7 give 6 timepoints.
        /// </summary>
        public int NoOfTimepoints { get { return (UpperTimepointIndex - LowerTimepointIndex) + 1; } }

		public int NoOfFrames
		{
			get { return mNoOfFrames; }
			private set { SetProperty(ref mNoOfFrames, value); }
		}

		public string EstimatedStorageSizeString
		{
			get { return mEstimatedStorageSizeString; }
			private set { SetProperty(ref mEstimatedStorageSizeString, value); }
		}

		/// <summary>
		/// Frames grouped by ExperimentFrame.TimeIndex, looked up by VMTimepoint.Index when
		/// counting.
		/// </summary>
		private Dictionary<int, List<ExperimentFrame>> mFramesPerTimepoint = new Dictionary<int, List<ExperimentFrame>>();

		public VMSettingsBlockTrimTime(VMExperimentViewSettings main, IUIServices uIServices) : base(main, uIServices)
		{
			mTimepoints = new List<VMTimepoint>() { new VMTimepoint(default(Timepoint), default(Timepoint)) };
		}

		// VMSettingsBlock
		protected override void OnEdit()
		{
			List<ExperimentFrame> frames = Experiment.Model.Data.AllFrames;

			mFramesPerTimepoint = new Dictionary<int, List<ExperimentFrame>>();

			mExperimentTimeline = Timeline.CreateFromFrames(frames);
			// Each timepoint is paired with the first timeline entry.
			mTimepoints = mExperimentTimeline.Select(t => new VMTimepoint(t, mExperimentTimeline.First())).ToList();

			foreach (ExperimentFrame frame in frames)
			{
				List<ExperimentFrame> framesForTimepoint;

				// Creates the list for a time index the first time that index appears, then
				// appends, so all frames end up grouped by timepoint.
				if (!mFramesPerTimepoint.TryGetValue(frame.TimeIndex, out framesForTimepoint)) mFramesPerTimepoint[frame.TimeIndex] = framesForTimepoint = new List<ExperimentFrame>();
				framesForTimepoint.Add(frame);
			}

			NotifyPropertyChanged(nameof(HighestTimepointIndex));

			// Set after the grouping is built because the setters may run HandleRangeUpdated,
			// which reads mFramesPerTimepoint.
			LowerTimepointIndex = 0;
			UpperTimepointIndex = mTimepoints.Count - 1;
		}

		protected override bool OnSave()
		{
			List<int> timepointsToDelete = GetTimepointsToDelete();

			if (timepointsToDelete.Any())
			{
				// Counts every analysis of the experiment, since SaveAsync deletes them all, not
				// only those tied to the removed timepoints.
				int noOfResults = mMainView.GetExperimentAnalyses().Count;

				if (mUIServices.MessageBoxes.Show("Change duration", "You are about to remove " + timepointsToDelete.Count + " timepoint(s) from the experiment. This will delete all images captured at those timepoints. " + (noOfResults > 0 ? "Also, " + noOfResults + " assay result(s) will be deleted, with any saved image analysis settings." : "") + Environment.NewLine + Environment.NewLine + "This operation cannot be undone. OK to proceed?", null, MessageIcon.Question, MessageOptions.OKCancel, MessageResult.Cancel, this) != MessageResult.OK) return false;
				// A second notice says the experiment closes during the operation; choosing Cancel
				// here also returns false.
				if (mUIServices.MessageBoxes.Show("Change duration", "The experiment will now close during the operation. Once finished it will be opened again.", null, MessageIcon.Info, MessageOptions.OKCancel, MessageResult.OK) != MessageResult.OK) return false;
			}

			return true;
		}

		protected override async Task SaveAsync()
		{
			// Recomputed from the current range rather than reused from OnSave.
			List<int> timepointsToDelete = GetTimepointsToDelete();

			// Nothing is deleted when the range still covers every timepoint.
			if (timepointsToDelete.Any())
			{
				// Delete assays/results
				await Task.Run(() => { mMainView.GetExperimentAnalyses().ForEach(d => d.Delete()); });

				// Ask experiment to delete timepoints
				MainView.ExperimentView.DeleteTimepoints(timepointsToDelete);
			}
		}

		protected override bool HasChanges()
		{
			// True when either end has been moved inward from the full range.
			return mLowerTimepointIndex > 0 || mUpperTimepointIndex < (mTimepoints.Count - 1);
		}

		// Private methods
		private void HandleRangeUpdated()
		{
			NotifyPropertyChanged(nameof(LowerTimepoint));
			NotifyPropertyChanged(nameof(UpperTimepoint));
			NotifyPropertyChanged(nameof(DurationString));
			NotifyPropertyChanged(nameof(NoOfFrames));
			NotifyPropertyChanged(nameof(NoOfTimepoints));

			int frames = 0;

			// Sums the frames over the inclusive range; for example, timepoints 1 to 3 with 4
			// frames each give 12. The dictionary indexer throws if a timepoint in the range has
			// no entry.
			for (int i = LowerTimepointIndex; i <= UpperTimepointIndex; i++) frames += mFramesPerTimepoint[mTimepoints[i].Index].Count;

			NoOfFrames = frames;

			// Scales the capture's total size by the share of frames kept, using unsigned integer
			// math that truncates. For example, 10000 KB with 300 of 1200 frames gives 2500 KB.
			EstimatedStorageSizeString = Utils.StorageSizeString(((Experiment.Model.CaptureSummary.StorageSizeKb * (uint)NoOfFrames) / (uint)Experiment.Model.Data.AllFrames.Count));
		}

		private List<int> GetTimepointsToDelete()
		{
			List<int> timepoints = new List<int>();

			// With 10 timepoints, lower 2 and upper 7, this line adds positions 0 and 1 and the
			// next adds 8 and 9, each as its VMTimepoint.Index.
			if (mLowerTimepointIndex > 0) timepoints.AddRange(mTimepoints.Take(mLowerTimepointIndex).Select(p => p.Index));
			if (mUpperTimepointIndex < (mTimepoints.Count - 1)) timepoints.AddRange(mTimepoints.Skip(mUpperTimepointIndex + 1).Select(p => p.Index));

			return timepoints;
		}
	}
}
