/*
 * Build turns each dataset of the analysis into a treatment node with well and position children,
 * and gives every frame node a frame list item. A frame used by several datasets therefore gets
 * several items, and mAllItems holds all of them so that include and threshold changes are copied
 * to every copy. mSaved holds per-frame state from the last Build or SaveChanges, and
 * HasParametersChanged compares the current state with it. SaveChanges writes each frame's state
 * to the analysis, and ResetChanges rebuilds from the analysis. While mBuilding is set, sharing
 * and change tracking are skipped. A timer steps the selection while playing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.DoseResponse;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.ManageImages
{
    /// <summary>
    /// The frames of an analysis as a tree of datasets, wells and capture positions, where the
    /// user includes or excludes frames and changes their threshold offset. Changes stay here
    /// until SaveChanges hands them to the analysis.
    /// </summary>
    public class VMExperimentContentViewer : VMBase, IDisposable
    {
        private readonly AnalysisBase mAnalysis;
        private readonly VMExperiment mExperiment;
        private readonly IUIServices mUIServices;
        /// <summary>
        /// Ticks every 500 ms on the dispatcher thread; PlayIsChecked starts and stops it, and
        /// Dispose stops it.
        /// </summary>
        private readonly DispatcherTimer mPlayTimer;
        /// <summary>
        /// Every item of every position in the tree, including the extra items of frames shared by
        /// several datasets.
        /// </summary>
        private List<VMFrameListItem> mAllItems = new List<VMFrameListItem>();
        /// <summary>
        /// Keyed by frame, so the items of a shared frame collapse to one entry.
        /// </summary>
        private Dictionary<ExperimentFrame, (bool Included, int ThresholdOffset)> mSaved = new Dictionary<ExperimentFrame, (bool, int)>();
        /// <summary>
        /// Set during Build, so that creating items and verifying position check states does not
        /// trigger sharing or change tracking.
        /// </summary>
        private bool mBuilding;

        public ObservableCollection<VMExperimentContentTreeItem> Tree { get; } = new ObservableCollection<VMExperimentContentTreeItem>();

        ObservableCollection<VMFrameListItem> mFrameList = new ObservableCollection<VMFrameListItem>();
        /// <summary>
        /// Replaced rather than refilled: UpdatePositionFrameList assigns a node's own collection.
        /// </summary>
        public ObservableCollection<VMFrameListItem> FrameList { get => mFrameList; private set => SetProperty(ref mFrameList, value); }

        VMFrameListItem mSelectedFrame;
        public VMFrameListItem SelectedFrame
        {
            get => mSelectedFrame;
            set
            {
                // SelectedImage and ThresholdOffset both read SelectedFrame, so they are
                // re-announced with it.
                if (SetProperty(ref mSelectedFrame, value))
                {
                    NotifyPropertyChanged(nameof(SelectedImage));
                    NotifyPropertyChanged(nameof(ThresholdOffset));
                }
            }
        }

        /// <summary>
        /// Thumbnail of the selected frame.
        /// </summary>
        public BitmapSource SelectedImage => SelectedFrame?.Frame.Frame.FirstChannel.GetThumbAsBitmap();

        /// <summary>
        /// The constructor picks index 0, "Selected image", as the default scope.
        /// </summary>
        public List<ApplyMethod> ApplyMethods { get; } = new List<ApplyMethod>
        {
            new ApplyMethod { Name = "Selected image", Type = ApplyMethodType.APPLY_TO_SELECTION },
            new ApplyMethod { Name = "Position", Type = ApplyMethodType.APPLY_TO_POSITION },
            new ApplyMethod { Name = "Well", Type = ApplyMethodType.APPLY_TO_WELL },
            new ApplyMethod { Name = "Treatment", Type = ApplyMethodType.APPLY_TO_TREATMENT },
            new ApplyMethod { Name = "Experiment", Type = ApplyMethodType.APPLY_TO_EXPERIMENT }
        };

        ApplyMethod mSelectedApplyMethod;
        public ApplyMethod SelectedApplyMethod { get => mSelectedApplyMethod; set => SetProperty(ref mSelectedApplyMethod, value); }

        /// <summary>
        /// Threshold offset of the selected frame. Setting it changes every frame of the chosen
        /// scope.
        /// </summary>
        public int ThresholdOffset
        {
            // 0 when nothing is selected.
            get => SelectedFrame?.ThresholdOffset ?? 0;
            set
            {
                if (SelectedFrame == null)
                {
                    return;
                }
                // A null apply method falls back to the selected frame only.
                foreach (var item in ItemsInScope(SelectedFrame, SelectedApplyMethod?.Type ?? ApplyMethodType.APPLY_TO_SELECTION))
                {
                    // Items of the same frame under other datasets get the value too. For example,
                    // the Well scope with 2 positions of 3 frames sets 6 items plus their copies.
                    foreach (var shared in mAllItems.Where(i => i.Frame == item.Frame))
                    {
                        shared.ThresholdOffset = value;
                    }
                }
                // Set whenever a value is applied, even if no item changed.
                SensitivityClicked = true;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Set by the IsChecked setter of an item and cleared by Build and SaveChanges.
        /// </summary>
        public bool IncludeClicked { get; set; }

        /// <summary>
        /// Set by the ThresholdOffset setter here and cleared by Build and SaveChanges.
        /// </summary>
        public bool SensitivityClicked { get; set; }

        bool mHasParametersChanged;
        /// <summary>
        /// True while CurrentState differs from mSaved.
        /// </summary>
        public bool HasParametersChanged { get => mHasParametersChanged; private set => SetProperty(ref mHasParametersChanged, value); }

        bool mIsPreview;
        /// <summary>
        /// A preview result cannot be changed.
        /// </summary>
        public bool IsPreview
        {
            get => mIsPreview;
            set
            {
                if (SetProperty(ref mIsPreview, value))
                {
                    // Applied to the tree roots; Build also applies IsPreview to each new root.
                    Tree.ForEach(t => t.IsCheckedReadonly = value);
                }
            }
        }

        bool mPlayIsChecked;
        /// <summary>
        /// Steps through the frame list while set.
        /// </summary>
        public bool PlayIsChecked
        {
            get => mPlayIsChecked;
            set
            {
                if (SetProperty(ref mPlayIsChecked, value))
                {
                    // The timer is only toggled when the value actually changes.
                    if (value) mPlayTimer.Start(); else mPlayTimer.Stop();
                }
            }
        }

        public VMExperimentContentViewer(AnalysisBase analysis, VMExperiment experiment, IUIServices uiServices)
        {
            mAnalysis = analysis;
            mExperiment = experiment;
            mUIServices = uiServices;
            // The field is set directly, so no change notification is raised during construction.
            mSelectedApplyMethod = ApplyMethods[0];
            mPlayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            mPlayTimer.Tick += (s, e) =>
            {
                if (FrameList.Any())
                {
                    // Wraps around: with 4 frames at index 3, (3 + 1) % 4 gives 0. With no
                    // selection, IndexOf gives -1, so the first frame is chosen.
                    SelectedFrame = FrameList[(FrameList.IndexOf(SelectedFrame) + 1) % FrameList.Count];
                }
            };
            // The tree is complete by the time the constructor returns.
            Build();
        }

        public void Dispose()
        {
            mPlayTimer.Stop();
        }

        /// <summary>
        /// One branch per dataset; a dose-response condition is shown like a treatment of its
        /// control and dose wells.
        /// </summary>
        private void Build()
        {
            // Stays set until all items exist and mSaved has been taken.
            mBuilding = true;
            Tree.Clear();
            var root = new VMExperimentContentTreeExperiment(mExperiment, this);
            var positions = new Dictionary<FramePosition, VMFramePosition>();
            foreach (var dataset in mAnalysis.Datasets.OfType<DatasetBase>())
            {
                // The treatment is matched to the dataset by title. Dose-response datasets and
                // unmatched datasets get a treatment carrying only the title.
                var treatment = mExperiment.Model.TreatmentList?.Treatments.FirstOrDefault(t => t.Title == dataset.Title);
                if (treatment == null || dataset is DoseResponseDataset)
                {
                    treatment = new Treatment { Title = dataset.Title };
                }
                var vmTreatment = new VMTreatment(treatment, mExperiment.Vessel);
                var positionNodes = DatasetContentTreeNode.CreatePositionNodes(mAnalysis, dataset);
                // Distinct wells by ID among the dataset's positions, skipping positions without a
                // well; each VMWell is made from the first occurrence.
                var wells = positionNodes.Select(n => n.Position.Position.Well).Where(w => w != null).GroupBy(w => w.ID).Select(g => new VMWell(g.First())).ToList();
                var treatmentNode = new VMExperimentContentTreeTreatment(vmTreatment, wells, root, this, dataset);
                foreach (var node in positionNodes)
                {
                    // Positions without a matching well hang directly under the treatment node.
                    VMExperimentContentTreeItem parent = treatmentNode;
                    var well = wells.FirstOrDefault(w => w.ID == node.Position.WellID);
                    if (well != null)
                    {
                        // An existing well node among the treatment node's children is reused;
                        // otherwise a new one is made with the treatment node as parent.
                        parent = treatmentNode.Children.OfType<VMExperimentContentTreeWell>().FirstOrDefault(w => w.Well == well)
                            ?? new VMExperimentContentTreeWell(well, treatmentNode, this);
                    }
                    // One VMFramePosition per FramePosition, shared by the nodes of all datasets.
                    if (!positions.TryGetValue(node.Position, out var vmPosition))
                    {
                        positions[node.Position] = vmPosition = new VMFramePosition(node.Position);
                    }
                    var positionNode = new VMExperimentContentTreePosition(vmPosition, parent, this, dataset, node);
                    // One frame list item per frame child of the node.
                    node.Children.ForEach(f => positionNode.AddFrameListItem(f));
                }
            }
            Tree.Add(root);
            // Gathered only after the whole tree exists, so every copy of a shared frame is
            // included.
            mAllItems = AllPositions(root).SelectMany(p => p.FrameListItems).ToList();
            // Each position derives its own check state from its frames.
            AllPositions(root).ForEach(p => p.VerifyCheckState());
            root.IsCheckedReadonly = IsPreview;
            // Baseline that later changes are compared against.
            mSaved = CurrentState();
            IncludeClicked = false;
            SensitivityClicked = false;
            mBuilding = false;
            HasParametersChanged = false;
            // No node is selected yet, so the list is emptied and the selection cleared.
            FrameList = new ObservableCollection<VMFrameListItem>();
            SelectedFrame = null;
        }

        private static IEnumerable<VMExperimentContentTreePosition> AllPositions(VMExperimentContentTreeItem item)
        {
            // Position nodes are the leaves of this walk; their children are not visited.
            return item is VMExperimentContentTreePosition position
                ? new[] { position }
                : item.Children.SelectMany(AllPositions);
        }

        private Dictionary<ExperimentFrame, (bool Included, int ThresholdOffset)> CurrentState()
        {
            // The first item of each frame stands for all of them, since they are kept alike. A
            // null IsChecked counts as excluded.
            return mAllItems.GroupBy(i => i.Frame).ToDictionary(g => g.Key, g => (g.First().IsChecked == true, g.First().ThresholdOffset));
        }

        /// <summary>
        /// Shows the frames below the selected node.
        /// </summary>
        public void UpdatePositionFrameList(VMExperimentContentTreeItem item)
        {
            // The node's own collection is shown directly; the selection becomes its first item,
            // or null if it is empty.
            FrameList = item.FrameListItems;
            SelectedFrame = FrameList.FirstOrDefault();
        }

        /// <summary>
        /// Gives every other item of the same frames the same include state.
        /// </summary>
        public void UpdateSharedFrames(List<VMFrameListItem> items)
        {
            if (mBuilding)
            {
                return;
            }
            foreach (var item in items)
            {
                // The item itself is skipped, and each copy's position recomputes its check state.
                foreach (var shared in mAllItems.Where(i => i.Frame == item.Frame && i != item))
                {
                    shared.SetIsChecked(item.IsChecked, true);
                }
            }
            UpdateChangedState();
        }

        public void UpdateChangedState()
        {
            if (!mBuilding)
            {
                // SequenceEqual compares key/value pairs in enumeration order; both sides are
                // built by CurrentState over the same mAllItems.
                HasParametersChanged = !CurrentState().SequenceEqual(mSaved);
            }
        }

        /// <summary>
        /// True when a threshold offset changed, so frames must be segmented again.
        /// </summary>
        public bool CheckSynchStatus()
        {
            // Only offsets count: include changes, and frames missing from mSaved, are ignored.
            return CurrentState().Any(s => mSaved.TryGetValue(s.Key, out var saved) && saved.ThresholdOffset != s.Value.ThresholdOffset);
        }

        /// <summary>
        /// Hands the current choices to the analysis.
        /// </summary>
        public void SaveChanges()
        {
            var state = CurrentState();
            foreach (var frame in state)
            {
                // One call per distinct frame, whatever number of items it has.
                mAnalysis.SetValidation(frame.Key, frame.Value.Included, frame.Value.ThresholdOffset);
            }
            // The saved state becomes the new baseline, so HasParametersChanged goes back to
            // false.
            mSaved = state;
            IncludeClicked = false;
            SensitivityClicked = false;
            HasParametersChanged = false;
        }

        /// <summary>
        /// Goes back to the analysis' choices.
        /// </summary>
        public void ResetChanges()
        {
            // Playback stops first, because Build replaces the frame list and clears the
            // selection.
            PlayIsChecked = false;
            Build();
        }

        private IEnumerable<VMFrameListItem> ItemsInScope(VMFrameListItem item, ApplyMethodType scope)
        {
            VMExperimentContentTreeItem node = item.Position;
            switch (scope)
            {
                case ApplyMethodType.APPLY_TO_SELECTION:
                    return new[] { item };
                case ApplyMethodType.APPLY_TO_POSITION:
                    // Only the frames of the item's own position.
                    break;
                case ApplyMethodType.APPLY_TO_WELL:
                    // A position without a well node above it keeps only itself.
                    node = node.Parent is VMExperimentContentTreeWell ? node.Parent : node;
                    break;
                case ApplyMethodType.APPLY_TO_EXPERIMENT:
                    // Every item, including the copies of shared frames.
                    return mAllItems;
                default:
                    // Covers the Treatment scope: the walk climbs until it reaches a treatment
                    // node, or the root if none is found.
                    while (node.Parent != null && !(node is VMExperimentContentTreeTreatment))
                    {
                        node = node.Parent;
                    }
                    break;
            }
            // Frames of every position beneath the chosen node.
            return AllPositions(node).SelectMany(p => p.FrameListItems);
        }
    }
}
