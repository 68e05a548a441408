/*
 * Finds experiment frames whose hologram or phase matrix image files are missing from the database
 * and removes them from the experiment. Validate opens the database at DatabaseFolderPath, loads
 * the experiment, collects the affected frames and enables CanRepair. Repair uses the storage and
 * list filled by that call, so Validate must succeed before it. Both methods report progress and
 * finish at 100.
 */
using RENRIVAN.ImageDatabase;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Experiments;
using System;
using System.Collections.Generic;
using System.Threading;
#pragma warning disable 162, 169, 219, 414

namespace RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement
{
	/// <summary>
	/// Gets the missing images count from an experiment
	/// </summary>
	class MissingImagesRepairer : DatabaseRepairer
	{
		public int MissingImagesCount
		{
			get
			{
				// Reflects the result of the most recent Validate; it is zero before any
				// validation.
				return mMissingFrames.Count;
			}
		}

		public MissingImagesRepairer()
		{
			mMissingFrames = new List<ExperimentStorage.FrameEntry>();
		}

		private List<ExperimentStorage.FrameEntry> mMissingFrames = null;

		public override bool Validate(CancellationToken cancel, IProgress<ProgressToken> progress)
		{
			ProgressGenerator progressGenerator = new ProgressGenerator(progress);
			Boolean success = false;
			try
			{
				// Each run creates a new database object and keeps its open handle for Dispose.
				Database = new ImageDB(DatabaseFolderPath);
				mRepairDatabaseHandle = this.Database.Open(true);
				cancel.ThrowIfCancellationRequested();

				progressGenerator.Report(2, "Load frame data");
				success = this.LoadExperimentData();

				// Cleared before searching, so a failed load leaves the count at zero.
				mMissingFrames = new List<ExperimentStorage.FrameEntry>();
				if (success)
				{
					try
					{
						mMissingFrames = FindMissingImages();
						if (mMissingFrames.Count == 0)
						{
							Console.WriteLine("No missing images found");
							// CanRepair is not set here, and the count notification after the
							// finally block is skipped.
							return false;
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine("Could not find missing frames. " + ex.Message);
						success = false;
						// After logging, the exception reaches the caller of Validate.
						throw ex;
					}

					if (success)
					{
						this.CanRepair = true;
						NotifyPropertyChanged(nameof(this.MissingImagesCount));
					}
				}
			}
			finally
			{
				// Runs on every exit path, including early returns and exceptions.
				progressGenerator.Report(100);
			}

			NotifyPropertyChanged(nameof(this.MissingImagesCount));
			return success;
		}

		public override bool Repair(CancellationToken cancel, IProgress<ProgressToken> progress)
		{
			ProgressGenerator progressGenerator = new ProgressGenerator(progress);
			Boolean success = false;
			try
			{
				// Depends on mExperimentStorage and mMissingFrames from a successful Validate.
				cancel.ThrowIfCancellationRequested();

				progressGenerator.Report(10, "Remove images from experiment");
				success = this.RemoveImagesFromExperiment();

				cancel.ThrowIfCancellationRequested();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				success = false;
			}
			finally
			{
				progressGenerator.Report(100);
			}

			return success;
		}

		private Boolean RemoveImagesFromExperiment()
		{
			try
			{
				// The list holds the entry objects taken from FrameList during validation, so
				// Contains matches those entries.
				this.mExperimentStorage.FrameList.RemoveAll(f => mMissingFrames.Contains(f));
				// Writes the reduced frame list back to the experiment.
				this.mExperimentStorage.Save();
			}
			catch (Exception ex)
			{
				Console.WriteLine("The experiment could not be repaired for some reason." + ex.Message);
				return false;
			}

			return true;
		}

		private List<ExperimentStorage.FrameEntry> FindMissingImages()
		{
			List<ExperimentStorage.FrameEntry> missingImageList = new List<ExperimentStorage.FrameEntry>();
			// If two entries map to an equal database frame, Add throws and validation aborts.
			Dictionary<ImageDBFrame, ExperimentStorage.FrameEntry> entriesByFrame = new Dictionary<ImageDBFrame, ExperimentStorage.FrameEntry>();
			foreach (ExperimentStorage.FrameEntry frame in mExperimentStorage.FrameList)
			{
				ImageDBFrame imageFrame = Database.GetFrame(frame.GUID);
				if(imageFrame != null)
					entriesByFrame.Add(imageFrame, frame);
				else
				{
					// One frame that is absent from the database aborts the whole validation.
					throw new Exception(@"Frame " + frame.GUID + " does not exist in the database. Validation aborted");
				}
			}

			foreach (KeyValuePair<ImageDBFrame, ExperimentStorage.FrameEntry> pair in entriesByFrame)
			{
				ImageDBFrameChannel holographicChannel = pair.Key.SegmentationChannel;
				if (holographicChannel != null)
				{
					int hologramId = holographicChannel.HologramID;
					int phaseMatrixId = holographicChannel.GetPhaseMatrixID();
					var hologramIcoPath = Database.GetImageObjectFilePaths(ImageDB.ImageObjectClass.ICOHologram, hologramId, 0);
					var phaseMatrixPath = Database.GetImageObjectFilePaths(ImageDB.ImageObjectClass.PhaseMatrix, phaseMatrixId, 0);
					// A frame counts as missing when either lookup finds no files; for example,
					// one hologram path and zero phase matrix paths adds the entry.
					if (hologramIcoPath.Count == 0 || phaseMatrixPath.Count == 0)
						missingImageList.Add(pair.Value);
				}
				else
				{
					// A frame without a segmentation channel also aborts validation.
					throw new Exception(@"Frame " + pair.Key.Number + " (" + pair.Key.ChangeTime + ") did not have a holographic channel. Validation aborted");
				}
			}

			return missingImageList;
		}
	}
}
