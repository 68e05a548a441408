/*
 * Edit block for removing capture positions from an experiment. A position marked IsSelected is
 * one to remove. OnEdit builds position view models sorted by well name and hooks each IsSelected
 * change to a deferred recount. It also groups the experiment's frames by position. The recount
 * updates remaining positions, remaining frames and an estimated storage size. Saving asks twice
 * for confirmation, then deletes every analysis of the experiment and the selected positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using RENRIVAN.Common;
using static RENRIVAN.Common.CommonUtils;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.Utilities;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView {
	public class VMSettingsBlockTrimPositions : VMSettingsBlock {
		
		/// <summary>
		/// Wraps HandlePositionSelectionUpdated and is triggered by every IsSelected change of a
		/// position.
		/// </summary>
		DeferredAction mPositionSelectionUpdated;

		int mRemainingNoOfFramePositions;
		int mRemainingNoOfFrames;
		string mEstimatedStorageSizeString;

		/// <summary>
		/// Rebuilt in OnEdit. The recount reads it with the indexer, so every listed position needs
		/// an entry.
		/// </summary>
		Dictionary<FramePosition, List<ExperimentFrame>> mFramesPerPosition = new Dictionary<FramePosition, List<ExperimentFrame>>();

		List<VMFramePosition> mAllFramePositions = new List<VMFramePosition>();
		public List<VMFramePosition> AllFramePositions { get => mAllFramePositions; private set => SetProperty(ref mAllFramePositions, value, nameof(AllFramePositions)); }
		public int RemainingNoOfFramePositions { get => mRemainingNoOfFramePositions; private set => SetProperty(ref mRemainingNoOfFramePositions, value, nameof(RemainingNoOfFramePositions)); }
		public int RemainingNoOfFrames { get => mRemainingNoOfFrames; private set => SetProperty(ref mRemainingNoOfFrames, value, nameof(RemainingNoOfFrames)); }

		public string EstimatedStorageSizeString { get => mEstimatedStorageSizeString; private set => SetProperty(ref mEstimatedStorageSizeString, value, nameof(EstimatedStorageSizeString)); }

		/// <summary>
		/// Excluding means marking highlighted positions as selected. This is done inside a
		/// DeferExecute scope on the same recount action that the IsSelected handlers trigger.
		/// </summary>
		public ICommand ExcludeHighlightedPositionsCommand {
			get =>
				new RelayCommand(_ => {
					using (mPositionSelectionUpdated.DeferExecute()) {
						mAllFramePositions.Where(p => p.IsHighlighted).ForEach(p => p.IsSelected = true);
					}
				}, _ => mAllFramePositions.Any(p => p.IsHighlighted && !p.IsSelected));
		}
		/// <summary>
		/// Including clears the selection of highlighted positions, inside the same DeferExecute
		/// scope as excluding.
		/// </summary>
		public ICommand IncludeHighlightedPositionsCommand {
			get =>
				new RelayCommand(_ => {
					using (mPositionSelectionUpdated.DeferExecute()) {
						mAllFramePositions.Where(p => p.IsHighlighted).ForEach(p => p.IsSelected = false);
					}
				}, _ => mAllFramePositions.Any(p => p.IsHighlighted && p.IsSelected));
		}


		public VMSettingsBlockTrimPositions(VMExperimentViewSettings main, IUIServices uIServices) : base(main, uIServices) {
			mPositionSelectionUpdated = new DeferredAction(HandlePositionSelectionUpdated);
		}

		protected override void OnEdit() {
			// A new list of view models is made on each edit, ordered by well name with
			// AlphanumComparer.
			AllFramePositions = Experiment.Model.Data.Positions
				.Select(p => new VMFramePosition(p))
				.OrderBy(p => p.WellName, new AlphanumComparer()).ToList();
			AllFramePositions.ForEach(p => {
				p.PropertyChanged += (s, e) => {
					// Only IsSelected changes trigger a recount; other property changes are
					// ignored.
					if (e.PropertyName == nameof(p.IsSelected)) { mPositionSelectionUpdated.Execute(); }
				};
			});

			// Frames are grouped by position once per edit, so recounts do not rescan every frame.
			// Every position has a group, also one without frames after an aborted capture.
			mFramesPerPosition = AllFramePositions.ToDictionary(p => p.Model, p => new List<ExperimentFrame>());
			foreach (ExperimentFrame frame in Experiment.Model.Data.AllFrames) {
				if (!mFramesPerPosition.TryGetValue(frame.Position, out List<ExperimentFrame> frames)) {
					mFramesPerPosition[frame.Position] = frames = new List<ExperimentFrame>();
				}
				frames.Add(frame);
			}
			// Computes the initial counts for the freshly built positions.
			HandlePositionSelectionUpdated();
		}

		/// <summary>
		/// With no positions selected, this returns true without any prompt. The assay count covers
		/// every analysis of the experiment, because SaveAsync deletes all of them.
		/// </summary>
		protected override bool OnSave() {
			if (HasChanges()) {
				int removedAssays = mMainView.GetExperimentAnalyses().Count;
				if (mUIServices.MessageBoxes.Show("Remove positions",
					"You are about to remove " + mAllFramePositions.Count(c => c.IsSelected).ToString() + " positions(s) from the experiment. This will delete all images captured at those positions. " +
						(removedAssays > 0 ? "Also, " + removedAssays.ToString() + " assay result(s) will be deleted, with any saved image analysis settings." : "") +
					Environment.NewLine + Environment.NewLine + "This operation cannot be undone. OK to proceed?",
					options: MessageOptions.YesNo, defaultResult: MessageResult.No, icon: MessageIcon.Stop, owner: this) != MessageResult.Yes) {
					return false;
				}
				// A second prompt, defaulting to Yes, warns that the experiment closes during the
				// operation. Declining it also aborts the save.
				if (mUIServices.MessageBoxes.Show("Remove positions", "The experiment will now close during the operation. Once finished it will be opened again.", icon: MessageIcon.Information, options: MessageOptions.YesNo, defaultResult: MessageResult.Yes) != MessageResult.Yes) {
					return false;
				}
			}
			return true;
		}

		protected override async Task SaveAsync() {
			// With no selected positions, nothing is deleted.
			List<int> positionIDs = mAllFramePositions.Where(p => p.IsSelected).Select(p => p.ID).ToList();
			if (positionIDs.Any()) {
				// delete assays first
				await Task.Run(() => {
					mMainView.GetExperimentAnalyses().ForEach(d => d.Delete());
				});
				// now delete frames in experiment
				MainView.ExperimentView.DeleteCapturePositions(positionIDs);
			}
		}

		/// <summary>
		/// True when at least one position is selected. For example, with 12 positions and 3
		/// selected, 9 remain, which is less than 12.
		/// </summary>
		protected override bool HasChanges() {
			return RemainingNoOfFramePositions < AllFramePositions.Count;
		}


		void HandlePositionSelectionUpdated() {
			int remainingNoOfFrames = 0;
			int remainingNoOfFramePositions = 0;
			// Only unselected positions count as remaining. Each adds its grouped frame count.
			foreach (VMFramePosition pos in AllFramePositions.Where(p => !p.IsSelected)) {
				remainingNoOfFrames += mFramesPerPosition[pos.Model].Count;
				++remainingNoOfFramePositions;
			}
			RemainingNoOfFrames = remainingNoOfFrames;
			RemainingNoOfFramePositions = remainingNoOfFramePositions;
			// Scales the experiment's total storage by the share of remaining frames.
			// Multiplication comes before division in unsigned integer arithmetic, so the result
			// is truncated. For example, 500000 KB with 150 of 200 frames remaining gives 500000 ×
			// 150 / 200 = 375000 KB.
			EstimatedStorageSizeString = Utils.StorageSizeString(Experiment.Model.CaptureSummary.StorageSizeKb * (uint) RemainingNoOfFrames / (uint) Experiment.Model.Data.AllFrames.Count);
		}
	}
}
