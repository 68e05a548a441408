/*
 * Keeps a three-level browser of projects, groups and frames for the current image database, with
 * sorting, a checked-only frame filter, check and delete jobs, stitching, and copy, cut and paste
 * between levels. Each level is built lazily from the level above: Projects comes from the
 * database, Groups from the selected projects and FramesView from the selected groups. Changing a
 * selection drops the cached lower level and raises a change notification, so bindings read it
 * again and rebuild it. The last selected child of each project and group is remembered, and the
 * whole selection is saved per database GUID and restored when that database comes up again.
 * Database add, delete and move callbacks patch the built collections in place rather than
 * rebuilding them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.IconPacks;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Each level has one primary item (SelectedProject, SelectedGroup, SelectedFrame) plus a
    /// multi-selection list fed by the view. The lower level is built from the list, not from the
    /// primary item.
    /// </summary>
    public class VMRegularWorkspace : VMWorkspaceBase, IWorkspace
    {
        #region Public

        /// <summary>
        /// Read by ReduceProjectSizeCommand, both in its can-execute check and in its last
        /// argument. It is a plain auto-property, so setting it raises no change notification of
        /// its own.
        /// </summary>
        public bool IsDeveloperMode { get; set; }

        /// <summary>
        /// Built on first read and cached in mProjects until OnDatabaseUp or OnDatabaseNotUp resets
        /// the field.
        /// </summary>
        public ObservableCollection<VMRegularWorkspaceProject> Projects
        {
            get
            {
                if (mProjects == null)
                {
                    List<VMRegularWorkspaceProject> list = new List<VMRegularWorkspaceProject>();
                    // With no database the collection is cached empty, and later reads do not try
                    // again until the field is reset.
                    if (Database != null)
                    {
                        foreach (ModelProject model in Database.Lister.GetProjects())
                        {
                            // IsCut is taken from the current clipboard operation so that cut
                            // projects can be marked in the list.
                            VMRegularWorkspaceProject project = new VMRegularWorkspaceProject(model, Database)
                            {
                                IsCut = IsCut(model)
                            };
                            list.Add(project);
                        }
                    }
                    mProjects = new ObservableCollection<VMRegularWorkspaceProject>(list);
                }
                return mProjects;
            }
        }

        /// <summary>
        /// Wraps Projects in the default collection view. The culture is set so that name sorting
        /// follows the current culture.
        /// </summary>
        public ICollectionView ProjectsView
        {
            get
            {
                if (mProjectsView == null)
                {
                    mProjectsView = CollectionViewSource.GetDefaultView(Projects);
                    mProjectsView.Culture = CultureInfo.CurrentCulture;
                    // mProjectsView is assigned before this call, so the ProjectsView reads inside
                    // ApplyProjectSortOrder return this view and do not enter this branch again.
                    ApplyProjectSortOrder();
                }
                return mProjectsView;
            }
        }

        /// <summary>
        /// Setting the primary project does not rebuild Groups. Groups follows mSelectedProjects,
        /// which only SelectProjects replaces.
        /// </summary>
        public VMProject SelectedProject
        {
            get => mSelectedProject;
            set
            {
                if (mSelectedProject != value)
                {
                    mSelectedProject = value;
                    NotifyPropertyChanged(nameof(SelectedProject));
                    NotifyProjectSelected(mSelectedProject);
                }
            }
        }

        /// <summary>
        /// Returns the live list field, not a copy, so it shows later changes to the selection.
        /// </summary>
        public List<VMProject> SelectedProjects => mSelectedProjects;

        /// <summary>
        /// Project and group sorting handle only the Name and Date values. None, PosAsc and PosDesc
        /// leave those views in collection order. Frames also handle the Pos values.
        /// </summary>
        public enum SortOrder
        {
            None,
            NameAsc,
            NameDesc,
            DateAsc,
            DateDesc,
            PosAsc,
            PosDesc
        }

        /// <summary>
        /// The sort is applied again on every set, even when the value does not change.
        /// </summary>
        public SortOrder ProjectSortOrder
        {
            get => mProjectSortOrder;
            set
            {
                mProjectSortOrder = value;
                NotifyPropertyChanged(nameof(ProjectSortOrder));
                ApplyProjectSortOrder();
            }
        }

        /// <summary>
        /// The union of the groups of every selected project, built on first read after
        /// SelectProjects or a database reset clears mGroups.
        /// </summary>
        public ObservableCollection<VMRegularWorkspaceGroup> Groups
        {
            get
            {
                if (mGroups == null)
                {
                    List<VMRegularWorkspaceGroup> list = new List<VMRegularWorkspaceGroup>();
                    foreach (VMProject project in mSelectedProjects)
                    {
                        foreach (ModelGroup model in project.Model.GetGroups())
                        {
                            VMRegularWorkspaceGroup group = new VMRegularWorkspaceGroup(model, project)
                            {
                                IsCut = IsCut(model)
                            };
                            list.Add(group);
                        }
                    }
                    mGroups = new ObservableCollection<VMRegularWorkspaceGroup>(list);
                    if (mGroups.Count > 0)
                    {
                        VMGroup selected = null;
                        ModelGroup rememberedSelected = null;
                        // The remembered group is looked up only when exactly one project is
                        // selected, because the memory is keyed by a single project's model.
                        if (SelectedProject != null && mSelectedProjects.Count == 1 && mProjectsSelectedGroup.TryGetValue(SelectedProject.Model, out rememberedSelected))
                        {
                            selected = mGroups.FirstOrDefault(g => g.Model == rememberedSelected);
                        }
                        if (selected == null)
                        {
                            // Fallback is the first group in build order (selected projects in
                            // list order, then GetGroups order), not the first row of the sorted
                            // GroupsView.
                            selected = mGroups.First();
                        }
                        // Assigned through the setter so that listeners are notified and the
                        // choice is stored in mProjectsSelectedGroup.
                        SelectedGroup = selected;
                    }
                }
                return mGroups;
            }
        }

        /// <summary>
        /// Same pattern as ProjectsView: default view over Groups, current culture, and the group
        /// sort applied once it is created.
        /// </summary>
        public ICollectionView GroupsView
        {
            get
            {
                if (mGroupsView == null)
                {
                    mGroupsView = CollectionViewSource.GetDefaultView(Groups);
                    mGroupsView.Culture = CultureInfo.CurrentCulture;
                    ApplyGroupSortOrder();
                }
                return mGroupsView;
            }
        }

        /// <summary>
        /// Besides notifying, the setter keeps mProjectsSelectedGroup up to date so the choice
        /// survives a rebuild of Groups.
        /// </summary>
        public VMGroup SelectedGroup
        {
            get => mSelectedGroup;
            set
            {
                if (mSelectedGroup != value)
                {
                    // Clearing the selection forgets the remembered group for the previous group's
                    // project, so the next rebuild falls back to the first group.
                    if (value == null)
                    {
                        mProjectsSelectedGroup.Remove(mSelectedGroup.Project.Model);
                    }
                    mSelectedGroup = value;
                    // The memory is keyed by the group's own project model, which can differ from
                    // SelectedProject when several projects are selected.
                    if (mSelectedGroup != null && SelectedProject != null)
                    {
                        mProjectsSelectedGroup[mSelectedGroup.Project.Model] = mSelectedGroup.Model;
                    }
                    NotifyPropertyChanged(nameof(SelectedGroup));
                    NotifyGroupSelected(mSelectedGroup);
                }
            }
        }

        /// <summary>
        /// Returns the live list field, like SelectedProjects.
        /// </summary>
        public List<VMGroup> SelectedGroups => mSelectedGroups;

        public SortOrder GroupSortOrder
        {
            get => mGroupSortOrder;
            set
            {
                mGroupSortOrder = value;
                NotifyPropertyChanged(nameof(GroupSortOrder));
                ApplyGroupSortOrder();
            }
        }

        /// <summary>
        /// Materializes FramesView in its current filter and sort order, so frames hidden by
        /// ShowOnlyCheckedFrames are left out. Each read builds a new list and may trigger the lazy
        /// build of the view.
        /// </summary>
        public List<VMFrame> Frames => FramesView.Cast<VMFrame>().ToList();

        /// <summary>
        /// Tests the filtered view, so it is false when every frame is hidden by the checked-only
        /// filter.
        /// </summary>
        public bool HasFrames => !FramesView.IsEmpty;

        /// <summary>
        /// Two lazy stages: mFrames holds the frame view models, and mFramesView is a sorted,
        /// filtered view over that plain list. Either can be rebuilt while the other is kept.
        /// </summary>
        public ListCollectionView FramesView
        {
            get
            {
                if (mFrames == null)
                {
                    mFrames = new List<VMFrameListFrame>();
                    foreach (VMGroup group in mSelectedGroups)
                    {
                        // Frames are appended in creation order per group at build time. The
                        // view's sort descriptions decide the order that is displayed.
                        foreach (ModelFrame model in group.Model.GetFrames().OrderBy(f => f.CreateDateTime))
                        {
                            VMFrameListFrame frame = new VMFrameListFrame(model, group)
                            {
                                IsCut = IsCut(model)
                            };
                            // Subscribed so that a change of Mark refreshes the filter and
                            // recomputes mHasCheckedFrames.
                            frame.PropertyChanged += HandleFramePropertyChanged;
                            // ORed over the frames, so the flag is true if at least one frame
                            // added in this build is marked.
                            mHasCheckedFrames = mHasCheckedFrames || frame.Mark;
                            mFrames.Add(frame);
                        }
                    }
                }
                // mFramesView is rebuilt over the existing mFrames whenever only the view field
                // has been cleared.
                if (mFramesView == null)
                {
                    mFramesView = new ListCollectionView(mFrames);
                    // The filter reads ShowOnlyCheckedFrames on every evaluation and tests the
                    // model's Mark. With the option on, a frame whose model is unmarked is hidden.
                    // With it off, every frame passes.
                    mFramesView.Filter = o => {
                        VMFrame f = (VMFrame)o;
                        if (!f.Model.Mark && ShowOnlyCheckedFrames) return false;
                        return true;
                    };
                    // Sorted before the fallback is chosen, so the first frame here is the first
                    // frame displayed, unlike the group fallback.
                    ApplyFrameSortOrder();
                    if (!mFramesView.IsEmpty)
                    {
                        // mFramesView is already assigned, so this property read returns the same
                        // view and does not rebuild it.
                        var frames = FramesView.Cast<VMFrameListFrame>();
                        VMFrameListFrame selected = null;
                        ModelFrame rememberedSelected = null;
                        // As with groups, the remembered frame is used only when exactly one group
                        // is selected.
                        if (mSelectedGroup != null && mSelectedGroups.Count == 1 && mGroupsSelectedFrame.TryGetValue(mSelectedGroup.Model, out rememberedSelected))
                        {
                            selected = frames.FirstOrDefault(f => f.Model == rememberedSelected);
                        }
                        if (selected == null)
                        {
                            selected = frames.First();
                        }
                        SelectedFrame = selected;
                    }
                }
                return mFramesView;
            }
        }

        /// <summary>
        /// Keeps mSelectedFrames consistent with the primary frame and remembers the frame per
        /// group.
        /// </summary>
        public VMFrame SelectedFrame
        {
            get => mSelectedFrame;
            set
            {
                if (mSelectedFrame != value)
                {
                    if (value == null)
                    {
                        // Clearing the selection removes the previous frame from the
                        // multi-selection and forgets it as its group's remembered frame.
                        mSelectedFrames.Remove(mSelectedFrame);
                        mGroupsSelectedFrame.Remove(mSelectedFrame.Group.Model);
                    }
                    mSelectedFrame = value;
                    // The primary frame is always added to the multi-selection. The Contains check
                    // prevents duplicates, so HasManySelectedFrames counts it once.
                    if (value != null && !mSelectedFrames.Contains(value))
                    {
                        mSelectedFrames.Add(value);
                    }
                    // The frame is remembered only for a single selected group, matching the
                    // lookup in FramesView.
                    if (mSelectedFrame != null && mSelectedGroup != null && mSelectedGroups.Count == 1)
                    {
                        mGroupsSelectedFrame[mSelectedGroup.Model] = mSelectedFrame.Model;
                    }
                    NotifyPropertyChanged(nameof(SelectedFrame));
                    // Both flags are derived from fields changed above, so they are announced
                    // together with SelectedFrame.
                    NotifyPropertyChanged(nameof(HasSelectedFrame));
                    NotifyPropertyChanged(nameof(HasManySelectedFrames));
                    NotifyFrameSelected(mSelectedFrame);
                }
            }
        }

        /// <summary>
        /// Returns a copy, so later changes to the selection do not alter a list that was already
        /// handed out, such as one passed to a delete job.
        /// </summary>
        public List<VMFrame> SelectedFrames => mSelectedFrames.ToList();

        public bool HasSelectedFrame => mSelectedFrame != null;

        public bool HasManySelectedFrames => mSelectedFrames.Count > 1;

        /// <summary>
        /// Built from Frames, so it uses the view-model Mark and includes only frames that pass the
        /// current filter.
        /// </summary>
        public List<VMFrame> CheckedFrames => Frames.Where(f => f.Mark).ToList();

        /// <summary>
        /// A cached flag rather than a scan. It is reset in SelectGroups, ORed during the build and
        /// when frames are added, and recomputed in HandleFramePropertyChanged.
        /// </summary>
        public bool HasCheckedFrames => mHasCheckedFrames;

        /// <summary>
        /// The view passes its selected items. They are copied into a new List&lt;VMProject&gt;,
        /// which SelectProjects then keeps as the selection list itself.
        /// </summary>
        public Action<object> ProjectSelectionChangedItemAction => o => {
            SelectProjects((o as System.Collections.IList).Cast<VMProject>().ToList());
        };

        /// <summary>
        /// Same bridge for groups: the copied list becomes mSelectedGroups if the selection
        /// changed.
        /// </summary>
        public Action<object> GroupSelectionChangedItemAction => o => {
            SelectGroups((o as System.Collections.IList).Cast<VMGroup>().ToList());
        };

        /// <summary>
        /// Same bridge for frames. SelectFrames always replaces the list, with no change check.
        /// </summary>
        public Action<object> FrameSelectionChangedItemsAction => o => {
            SelectFrames((o as System.Collections.IList).Cast<VMFrame>().ToList());
        };

        /// <summary>
        /// If the view does not exist yet, nothing is refreshed. The filter reads this value when
        /// the view is built later.
        /// </summary>
        public bool ShowOnlyCheckedFrames
        {
            get => mShowOnlyChecked;
            set
            {
                if (value != mShowOnlyChecked)
                {
                    mShowOnlyChecked = value;
                    mFramesView?.Refresh();
                    NotifyPropertyChanged(nameof(ShowOnlyCheckedFrames));
                }
            }
        }

        /// <summary>
        /// Like the other sort orders, every set applies the sort again.
        /// </summary>
        public SortOrder FrameSortOrder
        {
            get => mFrameSortOrder;
            set
            {
                mFrameSortOrder = value;
                NotifyPropertyChanged(nameof(FrameSortOrder));
                ApplyFrameSortOrder();
            }
        }

        #region Commands

        /// <summary>
        /// Each command property builds a new RelayCommand every time it is read. The first lambda
        /// runs the action, the second decides whether it can run, and the remaining arguments are
        /// presentation values.
        /// </summary>
        public ICommand NewProjectCommand => new RelayCommand(p => NewProjectInteractive(),
            p => Database != null && Database.IsUp,
            "New", Icons.Icon(PackIconFontAwesomeKind.PlusSolid),
            "Create a new in-depth experiment...");

        /// <summary>
        /// Enabled only for a single selected project that is not experiment data while no job is
        /// running. DeleteProjectInteractiveAsync checks IsBusy again.
        /// </summary>
        public ICommand DeleteProjectCommand => new RelayCommand(async p => { await DeleteProjectInteractiveAsync(SelectedProject); },
            p => (SelectedProject != null && mSelectedProjects.Count == 1 && !SelectedProject.IsExperimentData && !IsBusy),
            "Delete", Icons.Icon(PackIconFontAwesomeKind.TrashSolid), Brushes.DarkRed,
            "Delete the experiment...");

        public ICommand RenameProjectCommand => new RelayCommand(p => RenameProjectInteractive(SelectedProject),
            p => (SelectedProject != null && mSelectedProjects.Count == 1 && !SelectedProject.IsExperimentData),
            "Rename", Icons.Icon(PackIconMaterialKind.Rename),
            "Rename the experiment...");

        /// <summary>
        /// Available only in developer mode. The final lambda passes the same flag to RelayCommand
        /// as a separate argument.
        /// </summary>
        public ICommand ReduceProjectSizeCommand => new RelayCommand(async p => {
                await ReduceProjectSizeInteractiveAsync(SelectedProject);
            }, p => SelectedProject != null && mSelectedProjects.Count == 1 && IsDeveloperMode,
            "Reduce size", Icons.Icon(PackIconFontAwesomeKind.CompressSolid), "Attempts to rewrite all images to new format",
            () => IsDeveloperMode);

        /// <summary>
        /// The parameter must be a SortOrder value. Any other parameter is ignored without error.
        /// </summary>
        public ICommand SelectProjectSortOrderCommand => new RelayCommand(p => {
            if (p is SortOrder order)
            {
                ProjectSortOrder = order;
            }
        });

        /// <summary>
        /// Disabled for experiment-data projects, so groups are created only in ordinary projects.
        /// </summary>
        public ICommand NewGroupCommand => new RelayCommand(p => NewGroupInteractive(),
            p => SelectedProject != null && !SelectedProject.IsExperimentData,
            "New", Icons.Icon(PackIconFontAwesomeKind.PlusSolid),
            "Create a new group");

        /// <summary>
        /// A group passed as the parameter that is not part of the selection is deleted on its own.
        /// Otherwise the whole selection is deleted. Example: with {A, B} selected, parameter C
        /// deletes only C, while parameter A deletes A and B.
        /// </summary>
        public ICommand DeleteGroupCommand => new RelayCommand(async p => {
            if (p is VMGroup group && !mSelectedGroups.Contains(group))
            {
                await DeleteGroupsInteractiveAsync(group.InList());
            } else if (mSelectedGroups.Any()) 
            {
                await DeleteGroupsInteractiveAsync(mSelectedGroups);
            }
        }, 
            p => {
                // The experiment-data test is made against SelectedProject, whichever group is
                // passed.
                if (p is VMGroup || mSelectedGroups.Any()) { 
                    return SelectedProject != null && !SelectedProject.IsExperimentData;
                }
                return false;
            },
            "Delete", Icons.Icon(PackIconFontAwesomeKind.TrashSolid), Brushes.DarkRed,
            "Delete the selected group(s)");

        /// <summary>
        /// Renames the parameter group if one is given, else SelectedGroup. Either way exactly one
        /// group must be in the multi-selection.
        /// </summary>
        public ICommand RenameGroupCommand => new RelayCommand(p => RenameGroupInteractive(p as VMGroup ?? SelectedGroup),
            p => (p is VMGroup || SelectedGroup != null) && mSelectedGroups.Count == 1,
            "Rename", Icons.Icon(PackIconMaterialKind.Rename),
            "Rename the group");

        /// <summary>
        /// Same parameter handling as the project sort command.
        /// </summary>
        public ICommand SelectGroupSortOrderCommand => new RelayCommand(p => {
            if (p is SortOrder order)
            {
                GroupSortOrder = order;
            }
        });

        /// <summary>
        /// Marks only the frames in the multi-selection, using the background job in
        /// CheckFramesInteractiveAsync.
        /// </summary>
        public ICommand CheckSelectedCommand => new RelayCommand(async p => {
            await CheckFramesInteractiveAsync(SelectedFrames, true);
        },
            p => SelectedFrames.Any(),
            "Check selected", Icons.Icon(PackIconMaterialKind.CheckboxMarked),
            "Check the selected frame(s)");

        public ICommand UncheckSelectedCommand => new RelayCommand(async p => {
            await CheckFramesInteractiveAsync(SelectedFrames, false);
        },
            p => SelectedFrames.Any(),
            "Uncheck selected", Icons.Icon(PackIconMaterialKind.Checkbox),
            "Uncheck the selected frame(s)");

        /// <summary>
        /// Works on Frames, so while ShowOnlyCheckedFrames is on, only the frames shown are
        /// affected.
        /// </summary>
        public ICommand CheckAllCommand => new RelayCommand(async p => {
            await CheckFramesInteractiveAsync(Frames, true);
        },
            p => Frames.Any(),
            "Check all", Icons.Icon(PackIconMaterialKind.CheckAll),
            "Check all frames");

        public ICommand UncheckAllCommand => new RelayCommand(async p => {
            await CheckFramesInteractiveAsync(Frames, false);
        },
            p => Frames.Any(),
            "Uncheck all", Icons.Icon(PackIconMaterialKind.CheckboxBlankOutline),
            "Uncheck all frames");

        /// <summary>
        /// Asks for X, then checks frames from the selected one onward in displayed order.
        /// </summary>
        public ICommand CheckEveryXFrameCommand => new RelayCommand(async p => {
            await CheckEveryXFramesInteractiveAsync();
        }, p => Frames.Any(),
            "Check every X frame...", Icons.Icon(PackIconMaterialKind.CheckboxMarkedOutline),
            "Lets you check every X frame in the list");

        /// <summary>
        /// Enabled if at least one selected frame belongs to a project that is not experiment data.
        /// The full selection is then passed to the delete method.
        /// </summary>
        public ICommand DeleteSelectedFramesCommand => new RelayCommand(async p => { await DeleteFramesInteractiveAsync(SelectedFrames); },
            p => SelectedFrames.Any(f => !f.Group.Project.IsExperimentData),
            "Delete selected", Icons.Icon(PackIconFontAwesomeKind.TrashSolid), Brushes.DarkRed,
            "Delete the selected frame(s)");

        /// <summary>
        /// Same condition, applied to the checked frames among those shown.
        /// </summary>
        public ICommand DeleteCheckedFramesCommand => new RelayCommand(async p => { await DeleteFramesInteractiveAsync(CheckedFrames); },
            p => CheckedFrames.Any(f => !f.Group.Project.IsExperimentData),
            "Delete checked", Icons.Icon(PackIconFontAwesomeKind.TrashSolid), Brushes.DarkRed,
            "Delete the checked frame(s)");

        /// <summary>
        /// Needs at least two selected frames, since stitching combines several images.
        /// </summary>
        public ICommand StitchHighlightedCommand => new RelayCommand(p => StitchHighlightedImpl(),
            p => SelectedFrames.Count > 1,
            "Create panorama", Icons.Icon(PackIconFontAwesomeKind.PlusSolid),
            "Attempt to stitch selected images together to a panorama");

        /// <summary>
        /// Replaces any existing clipboard operation with a copy of the selected projects' models.
        /// Passing false means the items are not marked as cut.
        /// </summary>
        public ICommand CopyProjectsCommand => new RelayCommand(p =>
            {
                SetCopyPaste(Database.Lister.CreateCopyPasteOperation(SelectedProjects.Select(g => g.Model), false));
            },
            p => SelectedProjects.Any(),
            "Copy", Icons.Icon(PackIconMaterialKind.ContentCopy),
            "Copy the project");

        /// <summary>
        /// Passing true creates a cut, which SetCopyPaste shows through the IsCut flags. Cutting is
        /// refused if any selected project is experiment data.
        /// </summary>
        public ICommand CutProjectsCommand => new RelayCommand(p => {
                SetCopyPaste(Database.Lister.CreateCopyPasteOperation(SelectedProjects.Select(g => g.Model), true));
            },
            p => SelectedProjects.Any() && !SelectedProjects.Any(i => i.IsExperimentData),
            "Cut", Icons.Icon(PackIconMaterialKind.ContentCut),
            "Cut the project");

        /// <summary>
        /// The paste target for projects is the current database itself.
        /// </summary>
        public ICommand PasteProjectsCommand => new RelayCommand(async p => { await PasteInteractiveAsync(mDatabase); },
            p => CanPaste(mDatabase),
            "Paste project", Icons.Icon(PackIconMaterialKind.ContentPaste),
            "Paste groups into the project");

        public ICommand CopyGroupsCommand => new RelayCommand(p => {
                SetCopyPaste(Database.Lister.CreateCopyPasteOperation(SelectedGroups.Select(g => g.Model), false));
            },
            p => SelectedGroups.Any(),
            "Copy", Icons.Icon(PackIconMaterialKind.ContentCopy),
            "Copy the group(s)");

        public ICommand CutGroupsCommand => new RelayCommand(p => {
                SetCopyPaste(Database.Lister.CreateCopyPasteOperation(SelectedGroups.Select(g => g.Model), true));
            },
            p => SelectedGroups.Any() && !SelectedGroups.Any(g => g.Project.IsExperimentData),
            "Cut", Icons.Icon(PackIconMaterialKind.ContentCut),
            "Cut the group(s)");

        /// <summary>
        /// Pastes into the project given as the parameter, or into SelectedProject when none is
        /// given.
        /// </summary>
        public ICommand PasteGroupsCommand => new RelayCommand(async p => {
                await PasteInteractiveAsync(p as VMProject ?? SelectedProject);
            },
            p => CanPaste(p as VMProject ?? SelectedProject),
            "Paste groups", Icons.Icon(PackIconMaterialKind.ContentPaste),
            "Paste groups into the project");

        public ICommand CopyFramesCommand => new RelayCommand(p => {
            SetCopyPaste(Database.Lister.CreateCopyPasteOperation(mSelectedFrames.Select(g => g.Model), false));
        },
            p => mSelectedFrames.Any(),
            "Copy", Icons.Icon(PackIconMaterialKind.ContentCopy),
            "Copy the frames");

        /// <summary>
        /// The experiment-data test here uses the projects of the selected groups, not the frames'
        /// own groups.
        /// </summary>
        public ICommand CutFramesCommand => new RelayCommand(p => {
            SetCopyPaste(Database.Lister.CreateCopyPasteOperation(mSelectedFrames.Select(g => g.Model), true));
        },
            p => mSelectedFrames.Any() && !mSelectedGroups.Any(g => g.Project.IsExperimentData),
            "Cut", Icons.Icon(PackIconMaterialKind.ContentCut),
            "Cut the frames");

        /// <summary>
        /// Pastes into the group given as the parameter, or into SelectedGroup when none is given.
        /// </summary>
        public ICommand PasteFramesCommand => new RelayCommand(async p => {
            await PasteInteractiveAsync(p as VMGroup ?? SelectedGroup);
        },
            p => CanPaste(p as VMGroup ?? SelectedGroup),
            "Paste frames", Icons.Icon(PackIconMaterialKind.ContentPaste),
            "Paste frames into the group");

        public ICommand SelectFrameSortOrderCommand => new RelayCommand(p => {
            if (p is SortOrder order)
            {
                FrameSortOrder = order;
            }
        });

        #endregion

        #endregion

        #region Private

        /// <summary>
        /// Multi-selection lists. SelectProjects, SelectGroups and SelectFrames replace them with
        /// the list they receive rather than copying it.
        /// </summary>
        private List<VMProject> mSelectedProjects = new List<VMProject>();
        private List<VMGroup> mSelectedGroups = new List<VMGroup>();
        private List<VMFrame> mSelectedFrames = new List<VMFrame>();

        /// <summary>
        /// The last selected child of each parent, keyed by model object. Both dictionaries are
        /// cleared whenever the database goes up or down.
        /// </summary>
        private Dictionary<ModelProject, ModelGroup> mProjectsSelectedGroup = new Dictionary<ModelProject, ModelGroup>();
        private Dictionary<ModelGroup, ModelFrame> mGroupsSelectedFrame = new Dictionary<ModelGroup, ModelFrame>();

        /// <summary>
        /// Saved selection per database GUID. It survives database switches and holds either an
        /// experiment GUID or project, group and frame IDs.
        /// </summary>
        private Dictionary<Guid, RememberedSelection> mRememberedSelections = new Dictionary<Guid, RememberedSelection>();

        private ObservableCollection<VMRegularWorkspaceProject> mProjects;
        private ICollectionView mProjectsView;
        private VMProject mSelectedProject;
        /// <summary>
        /// Defaults: projects newest first, groups by name, frames oldest first.
        /// </summary>
        private SortOrder mProjectSortOrder = SortOrder.DateDesc;

        private ObservableCollection<VMRegularWorkspaceGroup> mGroups;
        private ICollectionView mGroupsView;
        private VMGroup mSelectedGroup;
        private SortOrder mGroupSortOrder = SortOrder.NameAsc;

        private List<VMFrameListFrame> mFrames;
        private ListCollectionView mFramesView;
        private VMFrame mSelectedFrame;
        private bool mHasCheckedFrames;
        private SortOrder mFrameSortOrder = SortOrder.DateAsc;
        /// <summary>
        /// The clipboard operation this workspace owns. It is disposed when replaced in
        /// SetCopyPaste and in Dispose.
        /// </summary>
        private ModelDatabaseLister.CopyPasteOperation mCopyPaste = null;
        /// <summary>
        /// Guards OnDatabaseUp and OnDatabaseNotUp so that each runs its work only once per change
        /// of state.
        /// </summary>
        private bool mDatabaseUp;
        private bool mShowOnlyChecked;

        /// <summary>
        /// Aligns the initial state with the database. mDatabaseUp starts false, so the
        /// OnDatabaseNotUp branch returns at once.
        /// </summary>
        public VMRegularWorkspace(IDatabases databaseService, IUIServices uiServices) : base(databaseService, uiServices)
        {
            if (Database != null && Database.IsUp)
            {
                OnDatabaseUp();
            }
            else
            {
                OnDatabaseNotUp();
            }
        }

        /// <summary>
        /// OnDatabaseNotUp runs last. If the database was up, it saves the selection for that
        /// database and disposes the view models.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            mCopyPaste?.Dispose();
            OnDatabaseNotUp();
        }

        /// <summary>
        /// Does nothing if the ID is not in Projects. Calling SelectProjects first rebuilds Groups
        /// for this single project.
        /// </summary>
        public void SelectProjectByProjectID(int id)
        {
            var project = Projects.FirstOrDefault(p => p.ID == id);
            if (project != null)
            {
                // SelectProjects sets the primary project only when there is none, so the explicit
                // assignment also covers the case where another project was primary.
                SelectProjects(project.InList<VMProject>());
                SelectedProject = project;
            }
        }

        /// <summary>
        /// Searches the groups already built. If the ID is missing, it looks the group up in the
        /// database, selects its project, and searches the rebuilt Groups again.
        /// </summary>
        public void SelectGroupByGroupID(int id)
        {
            var group = Groups.FirstOrDefault(g => g.ID == id);
            if (group == null)
            {
                ModelGroup model = Database.Lister.GetGroup(id);
                if (model != null)
                {
                    SelectProjectByProjectID(model.Project.ID);
                    group = Groups.FirstOrDefault(g => g.ID == id);
                }
            }
            if (group != null)
            {
                SelectGroups(group.InList<VMGroup>());
                SelectedGroup = group;
            }
        }

        /// <summary>
        /// Same approach one level down. An unknown frame triggers SelectGroupByGroupID, which may
        /// in turn switch the project, before Frames is searched again.
        /// </summary>
        public void SelectFrameByFrameGUID(Guid guid)
        {
            var frame = Frames.FirstOrDefault(f => f.GUID == guid);
            if (frame == null)
            {
                var model = Database.Lister.GetFrame(guid);
                if (model != null)
                {
                    SelectGroupByGroupID(model.Group.ID);
                    frame = Frames.FirstOrDefault(f => f.GUID == guid);
                }
            }
            if (frame != null)
            {
                SelectFrames(frame.InList());
                SelectedFrame = frame;
            }
        }

        /// <summary>
        /// Steps through Frames in displayed order and wraps around. Example: with 3 frames and the
        /// frame at index 2 selected, 3 is not below the count, so index 0 is chosen. A selected
        /// frame not in the list gives IndexOf -1, so the first frame is chosen.
        /// </summary>
        public void SelectNextFrame()
        {
            var frames = Frames;
            if (frames.Count > 0)
            {
                if (mSelectedFrame == null)
                {
                    SelectedFrame = frames.First();
                    return;
                }
                int index = frames.IndexOf(mSelectedFrame) + 1;
                if (index >= frames.Count)
                {
                    index = 0;
                }
                SelectedFrame = frames[index];
            }
        }

        /// <summary>
        /// Does nothing if no known database matches the experiment's storage GUID.
        /// </summary>
        public async Task SelectExperimentAsync(Experiment experiment)
        {
            VMImageDB db = Databases.FirstOrDefault(d => d.GUID == experiment.Storage.Database.GUID);
            if (db != null)
            {
                // The remembered entry for that database is replaced by the experiment GUID before
                // any switch, so SelectRemembered below follows the experiment path for it.
                mRememberedSelections[db.GUID] = new RememberedSelection() { ExperimentGuid = experiment.GUID };
                // The database is switched and opened only when it differs from the current one.
                // Otherwise only the selection is restored.
                if (Database != db)
                {
                    Database = db;
                    await Database.OpenAsync();
                }
                SelectRemembered();
            }
        }

        /// <summary>
        /// Saves the selection under the database that is current when this runs. newDB is not
        /// used.
        /// </summary>
        protected override void OnSwitchDatabase(VMImageDB newDB)
        {
            RememberSelected();
        }

        /// <summary>
        /// Drops every cached level and both child memories, notifies all properties so that
        /// bindings read the lazy collections again, then restores the saved selection for this
        /// database.
        /// </summary>
        protected override void OnDatabaseUp()
        {
            if (mDatabaseUp)
            {
                return;
            }
            mDatabaseUp = true;

            mProjects = null;
            mProjectsView = null;
            mSelectedFrames.Clear();
            mSelectedFrame = null;
            if (mFrames != null)
            {
                // Frame view models are disposed and the list is emptied, but the list object
                // itself is kept.
                mFrames.ForEach(f => f.Dispose());
                mFrames.Clear();
            }
            mFramesView = null;
            mSelectedGroups.Clear();
            mSelectedGroup = null;
            if (mGroups != null)
            {
                mGroups.ForEach(g => g.Dispose());
                mGroups = null;
                mGroupsView = null;
            }
            mSelectedProjects.Clear();
            mSelectedProject = null;
            if (mProjects != null)
            {
                mProjects.ForEach(p => p.Dispose());
                mProjects = null;
                mProjectsView = null;
            }
            mProjectsSelectedGroup.Clear();
            mGroupsSelectedFrame.Clear();
            NotifyAllPropertiesChanged();

            SelectRemembered();
        }

        /// <summary>
        /// Saves the selection first, while the selected fields still hold values, then tears down
        /// every level and announces that nothing is selected.
        /// </summary>
        protected override void OnDatabaseNotUp()
        {
            if (!mDatabaseUp)
            {
                return;
            }
            mDatabaseUp = false;

            RememberSelected();
            mSelectedFrames.Clear();
            mSelectedFrame = null;
            if (mFrames != null)
            {
                mFrames.ForEach(f => f.Dispose());
                mFrames.Clear();
            }
            mFramesView = null;
            mSelectedGroups.Clear();
            mSelectedGroup = null;
            if (mGroups != null)
            {
                mGroups.ForEach(g => g.Dispose());
                mGroups = null;
                mGroupsView = null;
            }
            mSelectedProjects.Clear();
            mSelectedProject = null;
            if (mProjects != null)
            {
                mProjects.ForEach(p => p.Dispose());
                mProjects = null;
                mProjectsView = null;
            }
            mProjectsSelectedGroup.Clear();
            mGroupsSelectedFrame.Clear();
            NotifyAllPropertiesChanged();
            NotifyFrameSelected(null);
            NotifyGroupSelected(null);
            NotifyProjectSelected(null);
        }

        /// <summary>
        /// Applies only when Projects has been built. IDs already present, or not found in the
        /// database, are skipped, so repeated notifications do not add duplicates.
        /// </summary>
        protected override void OnProjectsAdded(List<int> projectIDs)
        {
            if (mProjects != null)
            {
                VMRegularWorkspaceProject selected = null;
                foreach (var projectID in projectIDs)
                {
                    ModelProject model = Database.Lister.GetProject(projectID);
                    if (model != null && mProjects.FirstOrDefault(p => p.ID == projectID) == null)
                    {
                        VMRegularWorkspaceProject project = new VMRegularWorkspaceProject(model, Database);
                        selected = selected ?? project;
                        mProjects.Add(project);
                    }
                }
            }
        }

        /// <summary>
        /// Removed projects are disposed and taken out of both the collection and the selection.
        /// The setter clears the primary project so listeners are told.
        /// </summary>
        protected override void OnProjectsDeleted(List<int> projectIDs)
        {
            if (mProjects != null)
            {
                foreach (var projectID in projectIDs)
                {
                    var removed = mProjects.FirstOrDefault(p => p.ID == projectID);
                    if (removed != null)
                    {
                        removed.Dispose();
                        mProjects.Remove(removed);
                        mSelectedProjects.Remove(removed);
                        if (mSelectedProject == removed)
                        {
                            SelectedProject = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds only groups whose project is among the selected projects, and only when Groups has
        /// been built. Existing IDs are skipped.
        /// </summary>
        protected override void OnGroupsAdded(List<int> groupIDs)
        {
            if (mSelectedProjects.Count > 0 && mGroups != null)
            {
                VMRegularWorkspaceGroup selected = null;
                foreach (var groupID in groupIDs)
                {
                    ModelGroup model = Database.Lister.GetGroup(groupID);
                    if (model != null)
                    {
                        VMProject project = mSelectedProjects.FirstOrDefault(p => p.ID == model.Project.ID);
                        if (project != null && mGroups.FirstOrDefault(g => g.ID == groupID) == null)
                        {
                            VMRegularWorkspaceGroup group = new VMRegularWorkspaceGroup(model, project);
                            selected = selected ?? group;
                            mGroups.Add(group);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removed groups are disposed and taken out of the list and the selection, and
        /// SelectedGroup is cleared through its setter if needed.
        /// </summary>
        protected override void OnGroupsDeleted(List<int> groupIDs)
        {
            if (mGroups != null)
            {
                // The loop runs over a copy, so changes to the caller's list during the loop
                // cannot invalidate the enumeration.
                groupIDs = new List<int>(groupIDs);
                foreach (var groupID in groupIDs)
                {
                    var removed = mGroups.FirstOrDefault(g => g.ID == groupID);
                    if (removed != null)
                    {
                        removed.Dispose();
                        mGroups.Remove(removed);
                        mSelectedGroups.Remove(removed);
                        if (mSelectedGroup == removed)
                        {
                            SelectedGroup = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A move is handled as a delete followed by an add. The group reappears only if its new
        /// project is among the selected projects.
        /// </summary>
        protected override void OnGroupsMoved(List<int> groupIDs)
        {
            OnGroupsDeleted(groupIDs);
            OnGroupsAdded(groupIDs);
        }

        /// <summary>
        /// Each tuple is a frame GUID and its group ID. Frames are added only to selected groups,
        /// and only when the frame list has been built.
        /// </summary>
        protected override void OnFramesAdded(List<(Guid, int)> frames)
        {
            if (mSelectedGroups.Count > 0 && mFrames != null)
            {
                foreach (var frameGuidGroupID in frames)
                {
                    VMGroup group = mSelectedGroups.FirstOrDefault(g => g.ID == frameGuidGroupID.Item2);
                    if (group != null && mFrames.FirstOrDefault(f => f.GUID == frameGuidGroupID.Item1) == null)
                    {
                        ModelFrame model = Database.Lister.GetFrame(frameGuidGroupID.Item1);
                        if (model != null)
                        {
                            var frame = new VMFrameListFrame(model, group);
                            frame.PropertyChanged += HandleFramePropertyChanged;
                            mHasCheckedFrames = mHasCheckedFrames || frame.Mark;
                            frame.Populate(false);
                            mFrames.Add(frame);
                        }
                    }
                }
                // mFrames is a plain List that raises no change events, so the view is refreshed
                // to show the added frames.
                mFramesView.Refresh();
            }
        }

        /// <summary>
        /// Frames are matched by model GUID. The group ID in each tuple is not used here.
        /// </summary>
        protected override void OnFramesDeleted(List<(Guid, int)> frames)
        {
            if (mFrames != null)
            {
                foreach (var frameGuidGroupID in frames)
                {
                    var removed = mFrames.FirstOrDefault(f => f.Model.GUID == frameGuidGroupID.Item1);
                    if (removed != null)
                    {
                        removed.Dispose();
                        mFrames.Remove(removed);
                        mSelectedFrames.Remove(removed);
                        if (mSelectedFrame == removed)
                        {
                            SelectedFrame = null;
                        }
                    }
                }
                mFramesView.Refresh();
            }
        }

        /// <summary>
        /// Each tuple holds the frame GUID, the old group ID and the new group ID. The old ID goes
        /// to the delete step and the new ID to the add step.
        /// </summary>
        protected override void OnFramesMoved(List<(Guid, int, int)> frames)
        {
            OnFramesDeleted(frames.Select(f => (f.Item1, f.Item2)).ToList());
            OnFramesAdded(frames.Select(f => (f.Item1, f.Item3)).ToList());
        }

        /// <summary>
        /// An empty list is ignored, so the previous selection is kept. A change is detected by
        /// count or by a new member. A change drops Groups, and the GroupsView notification makes
        /// bindings rebuild it from the new list.
        /// </summary>
        private void SelectProjects(List<VMProject> projects)
        {
            if (!projects.Any())
            {
                return;
            }
            if (projects.Count != mSelectedProjects.Count || projects.FirstOrDefault(p => !mSelectedProjects.Contains(p)) != null)
            {
                mSelectedProjects = projects;
                mGroups?.ForEach(g => g.Dispose());
                mGroups = null;
                mGroupsView = null;
                NotifyPropertyChanged(nameof(GroupsView));
                // A primary project is filled in only when there is none. An existing primary
                // project is left as it is.
                if (SelectedProject == null && mSelectedProjects.Any())
                {
                    SelectedProject = mSelectedProjects.First();
                }
            }
        }

        /// <summary>
        /// Unlike SelectProjects there is no empty-list guard, so an empty selection clears the
        /// frames. Changes reset the checked flag, which is rebuilt with the frame list.
        /// </summary>
        private void SelectGroups(List<VMGroup> groups)
        {
            if (groups.Count != mSelectedGroups.Count || groups.FirstOrDefault(g => !mSelectedGroups.Contains(g)) != null)
            {
                mSelectedGroups = groups;
                mFrames?.ForEach(f => f.Dispose());
                mFrames = null;
                mFramesView = null;
                mHasCheckedFrames = false;
                NotifyPropertyChanged(nameof(FramesView));
                // Assigning the first group also stores it as that project's remembered group.
                if (SelectedGroup == null && mSelectedGroups.Any())
                {
                    SelectedGroup = mSelectedGroups.First();
                }

            }
        }

        /// <summary>
        /// Always replaces the list and rebuilds nothing. The primary frame is filled in only when
        /// there is none.
        /// </summary>
        private void SelectFrames(List<VMFrame> frames)
        {
            mSelectedFrames = frames;
            if (SelectedFrame == null && mSelectedFrames.Any())
            {
                SelectedFrame = mSelectedFrames.First();
            }
            NotifyPropertyChanged(nameof(HasManySelectedFrames));
        }
        
        /// <summary>
        /// DeferRefresh batches the clear and the add into one refresh. Sort keys are property
        /// paths such as Model.CreateDateTime, resolved on each VMRegularWorkspaceProject.
        /// </summary>
        private void ApplyProjectSortOrder()
        {   
            using (ProjectsView.DeferRefresh())
            {
                ProjectsView.SortDescriptions.Clear();
                if (mProjectSortOrder == SortOrder.DateAsc)
                {
                    ProjectsView.SortDescriptions.Add(new SortDescription(nameof(VMRegularWorkspaceProject.Model) + "." + nameof(ModelProject.CreateDateTime), ListSortDirection.Ascending));
                }
                else if (mProjectSortOrder == SortOrder.DateDesc)
                {
                    ProjectsView.SortDescriptions.Add(new SortDescription(nameof(VMRegularWorkspaceProject.Model) + "." + nameof(ModelProject.CreateDateTime), ListSortDirection.Descending));
                }
                else if (mProjectSortOrder == SortOrder.NameAsc)
                {
                    ProjectsView.SortDescriptions.Add(new SortDescription(nameof(VMRegularWorkspaceProject.Name), ListSortDirection.Ascending));
                }
                else if (mProjectSortOrder == SortOrder.NameDesc)
                {
                    ProjectsView.SortDescriptions.Add(new SortDescription(nameof(VMRegularWorkspaceProject.Name), ListSortDirection.Descending));
                }
            }
        }

        /// <summary>
        /// Same logic as the project sort, with paths on VMRegularWorkspaceGroup.
        /// </summary>
        private void ApplyGroupSortOrder()
        {
            using (GroupsView.DeferRefresh())
            {
                GroupsView.SortDescriptions.Clear();
                if (mGroupSortOrder == SortOrder.DateAsc)
                {
                    GroupsView.SortDescriptions.Add(new SortDescription(nameof(VMRegularWorkspaceGroup.Model) + "." + nameof(ModelGroup.CreateDateTime), ListSortDirection.Ascending));
                }
                else if (mGroupSortOrder == SortOrder.DateDesc)
                {
                    GroupsView.SortDescriptions.Add(new SortDescription(nameof(VMRegularWorkspaceGroup.Model) + "." + nameof(ModelGroup.CreateDateTime), ListSortDirection.Descending));
                }
                else if (mGroupSortOrder == SortOrder.NameAsc)
                {
                    GroupsView.SortDescriptions.Add(new SortDescription(nameof(VMRegularWorkspaceGroup.Name), ListSortDirection.Ascending));
                }
                else if (mGroupSortOrder == SortOrder.NameDesc)
                {
                    GroupsView.SortDescriptions.Add(new SortDescription(nameof(VMRegularWorkspaceGroup.Name), ListSortDirection.Descending));
                }
            }
        }

        /// <summary>
        /// Besides the date orders, the Pos orders sort by three keys: WellID, then
        /// WellPositionIndex, then CreateDateTime. Example: two frames in the same well at position
        /// 0 are ordered by creation time.
        /// </summary>
        private void ApplyFrameSortOrder()
        {
            using (FramesView.DeferRefresh())
            {
                FramesView.SortDescriptions.Clear();
                if (mFrameSortOrder == SortOrder.DateAsc)
                {
                    FramesView.SortDescriptions.Add(new SortDescription(nameof(VMFrameListFrame.Model) + "." + nameof(ModelFrame.CreateDateTime), ListSortDirection.Ascending));
                }
                else if (mFrameSortOrder == SortOrder.DateDesc)
                {
                    FramesView.SortDescriptions.Add(new SortDescription(nameof(VMFrameListFrame.Model) + "." + nameof(ModelFrame.CreateDateTime), ListSortDirection.Descending));
                }
                else if (mFrameSortOrder == SortOrder.PosAsc)
                {
                    FramesView.SortDescriptions.Add(new SortDescription(nameof(VMFrameListFrame.Model) + "." + nameof(ModelFrame.WellID), ListSortDirection.Ascending));
                    FramesView.SortDescriptions.Add(new SortDescription(nameof(VMFrameListFrame.Model) + "." + nameof(ModelFrame.WellPositionIndex), ListSortDirection.Ascending));
                    FramesView.SortDescriptions.Add(new SortDescription(nameof(VMFrameListFrame.Model) + "." + nameof(ModelFrame.CreateDateTime), ListSortDirection.Ascending));
                }
                else if (mFrameSortOrder == SortOrder.PosDesc)
                {
                    // Every key is reversed for PosDesc, including the time tie-breaker.
                    FramesView.SortDescriptions.Add(new SortDescription(nameof(VMFrameListFrame.Model) + "." + nameof(ModelFrame.WellID), ListSortDirection.Descending));
                    FramesView.SortDescriptions.Add(new SortDescription(nameof(VMFrameListFrame.Model) + "." + nameof(ModelFrame.WellPositionIndex), ListSortDirection.Descending));
                    FramesView.SortDescriptions.Add(new SortDescription(nameof(VMFrameListFrame.Model) + "." + nameof(ModelFrame.CreateDateTime), ListSortDirection.Descending));
                }
            }
        }

        /// <summary>
        /// A null property name means all properties changed, so it is handled like a change of
        /// Mark.
        /// </summary>
        private void HandleFramePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null || e.PropertyName == nameof(VMFrameListFrame.Mark))
            {
                if (ShowOnlyCheckedFrames)
                {
                    // The view is refreshed only while the checked-only filter is active, since
                    // only then can a change of Mark alter what is shown.
                    FramesView.Refresh();
                }
                // Scans all built frames, not only the shown ones, so the flag can go back to
                // false.
                mHasCheckedFrames = mFrames.FirstOrDefault(f => f.Mark) != null;
            }
        }

        /// <summary>
        /// Saves the mark to each frame model on a background task while a job dialog shows
        /// progress. Cancellation ends the job without an error message, other exceptions are
        /// reported, and IsBusy is cleared in every case.
        /// </summary>
        private async Task CheckFramesInteractiveAsync(IEnumerable<VMFrame> frames, bool mark)
        {
            Job job = new Job("Apply");
            job.Operation = "Applying to frames...";
            try
            {
                IsBusy = true;
                job.Task = Task.Run(() =>
                {
                    var gen = new ProgressGenerator(job.ProgressReport);
                    // frames is enumerated twice, once for the count and once for the loop. The
                    // callers pass Lists, which makes the count cheap.
                    gen.PrepareTicks(frames.Count(), 100);
                    job.Cancellation.ThrowIfCancellationRequested();
                    foreach (var frame in frames)
                    {
                        gen.Tick(1);
                        // Checked before each frame, so frames saved before a cancel keep their
                        // new mark.
                        job.Cancellation.ThrowIfCancellationRequested();
                        frame.Model.SaveMark(mark);
                    }
                });
                var dia = mUIServices.JobDialogs.DialogFor(job);
                dia.Show(TimeSpan.FromMilliseconds(500));
                await job.Task;
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception ex)
            {
                mUIServices.MessageBoxes.Show("Error", "The operation encountered a problem.", ex.ToString(), MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task CheckEveryXFramesInteractiveAsync()
        {
            // Null from the dialog, text that is not a number, and values below 1 all end without
            // any change.
            string str = mUIServices.InputDialogs.Show("Check frames", "This will check every X frame in the group starting from the selected frame. Enter a value for X.");
            if (str != null)
            {
                if (int.TryParse(str, out int x))
                {
                    if (x >= 1)
                    {
                        var all = Frames;
                        List<VMFrame> check = new List<VMFrame>();
                        int i = 0;
                        if (SelectedFrame != null) 
                        {
                            // Starts at the selected frame's position in Frames (displayed order),
                            // or at 0 if none is selected or it is not in the list. Example:
                            // selected index 2, X = 3, 8 frames: indices 2 and 5 are checked.
                            i = all.IndexOf(SelectedFrame);
                            if (i < 0)
                            {
                                i = 0;
                            }
                        }
                        while (i < all.Count)
                        {
                            check.Add(all[i]);
                            i += x;
                        }
                        await CheckFramesInteractiveAsync(check, true);
                    }
                }
            }
        }

        /// <summary>
        /// After stitching, the new frame is selected if it is already in mFrames.
        /// </summary>
        private async void StitchHighlightedImpl()
        {
            var newFrame = await StitchingUtils.StitchFramesInteractiveAsync(SelectedFrames, mSelectedGroup, mUIServices);
            if (newFrame != null)
            {
                SelectedFrame = mFrames.FirstOrDefault(f => f.Model == newFrame);
            }
        }

        private void NewProjectInteractive()
        {
            string str = mUIServices.InputDialogs.Show("New in-depth experiment", "Enter new experiment name", null, ValidateProjectName, null);
            if (!string.IsNullOrEmpty(str))
            {
                // The new project is created with the name that passed validation. A non-None
                // error code is shown to the user and nothing else changes.
                ModelDatabaseLister.Errors result = Database.Lister.CreateNewProject(str, out var id);
                if (result != ModelDatabaseLister.Errors.None)
                {
                    mUIServices.MessageBoxes.Show("Error", "The experiment could not be created.", result.ToString(), MessageIcon.Error);
                    return;
                }
                // The project is added to the list right away. OnProjectsAdded skips IDs already
                // present, so a later notification for the same ID adds nothing.
                OnProjectsAdded(id.InList());
                // The new project is selected if it was added. Otherwise the current selection is
                // kept.
                SelectedProject = mProjects.FirstOrDefault(p => p.ID == id) ?? SelectedProject;
            }
        }

        private void RenameProjectInteractive(VMProject project)
        {
            string str = mUIServices.InputDialogs.Show("Rename experiment", "Enter new experiment name", project.Name, ValidateProjectName);
            // Nothing happens for an empty result or an unchanged name. The list is not updated
            // here.
            if (!string.IsNullOrEmpty(str) && str != project.Name)
            {
                var result = Database.Lister.RenameProject(project.Model, str);
                if (result != ModelDatabaseLister.Errors.None)
                {
                    mUIServices.MessageBoxes.Show("Error", "The project could not be renamed.", result.ToString(), MessageIcon.Error);
                }
            }
        }

        private async Task ReduceProjectSizeInteractiveAsync(VMProject project)
        {
            // Gathers every frame of every group in the project before asking, so the prompt can
            // show the count.
            var allFrames = project.GetGroups().SelectMany(g => g.GetFrames()).ToList();
            if (mUIServices.MessageBoxes.Show("Rewrite", $"Rewrite {allFrames.Count} images to new format?", null, MessageIcon.Question, MessageOptions.YesNo) != MessageResult.Yes)
            {
                return;
            }
            try
            {
                ulong sizeKbBefore = 0, sizeKbAfter = 0;
                Job job = new Job("Rewriting");
                job.Task = Task.Run(() =>
                {
                    var gen = new ProgressGenerator(job.ProgressReport);
                    gen.PrepareTicks(allFrames.Count, 100);
                    foreach (var frame in allFrames)
                    {
                        job.Cancellation.ThrowIfCancellationRequested();
                        gen.Tick(1);
                        // Sizes are summed in KB before and after each rewrite. The message
                        // divides by 1024 with integer division, so 1536 KB shows as 1 MB.
                        sizeKbBefore += frame.Model.GetStorageSizeKb();
                        frame.Model.SaveToNewStorageFormat();
                        sizeKbAfter += frame.Model.GetStorageSizeKb();
                    }
                });
                var dia = mUIServices.JobDialogs.DialogFor(job);
                dia.Show();
                await job.Task;
                mUIServices.MessageBoxes.Show("Complete", $"{allFrames.Count} images were rewritten. Size before was {sizeKbBefore/1024} MB and after {sizeKbAfter/1024} MB.", null, MessageIcon.Information);
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception ex)
            {
                mUIServices.MessageBoxes.Show("Error", "An error was encountered during rewrite.", ex.ToString(), MessageIcon.Error);
            }
        }

        /// <summary>
        /// Returns null when the name is acceptable, or a message otherwise. Only NameInvalid and
        /// NameTooLong produce messages here.
        /// </summary>
        private string ValidateProjectName(string n)
        {
            if (string.IsNullOrEmpty(n))
            {
                return "The name cannot be empty";
            }
            ModelDatabaseLister.Errors e = Database.Lister.CheckNewProjectName(n);
            if (e == ModelDatabaseLister.Errors.NameInvalid)
            {
                return "The name is invalid";
            }
            if (e == ModelDatabaseLister.Errors.NameTooLong)
            {
                return "The name is too long";
            }
            return null;
        }

        private void NewGroupInteractive()
        {
            VMProject project = SelectedProject;
            if (project != null)
            {
                // The project is captured in the validator, so the name is checked against that
                // project even if the selection changes while the dialog is open.
                string str = mUIServices.InputDialogs.Show("New group", "Enter new group name", null, (string s) => ValidateGroupName(s, project), null);
                if (!string.IsNullOrEmpty(str))
                {
                    ModelDatabaseLister.Errors result = Database.Lister.CreateNewGroup(project.Model, str, out int id);
                    if (result != ModelDatabaseLister.Errors.None)
                    {
                        mUIServices.MessageBoxes.Show("Error", "The group could not be created.", result.ToString(), MessageIcon.Error);
                        return;
                    }
                    // The new group is added to the list right away, then selected. OnGroupsAdded
                    // ignores a later notification for the same ID.
                    OnGroupsAdded(id.InList());
                    SelectedGroup = mGroups.FirstOrDefault(p => p.ID == id) ?? SelectedGroup;
                }
            }
        }

        private void RenameGroupInteractive(VMGroup group)
        {
            string str = mUIServices.InputDialogs.Show("Rename group", "Enter new group name", group.Name, s => ValidateGroupName(s, group.Project));
            if (!string.IsNullOrEmpty(str) && str != group.Name)
            {
                var result = Database.Lister.RenameGroup(group.Model, str);
                if (result != ModelDatabaseLister.Errors.None)
                {
                    mUIServices.MessageBoxes.Show("Error", "The group could not be renamed.", result.ToString(), MessageIcon.Error);
                }
            }
        }

        /// <summary>
        /// Unlike the project check, NameExists is also turned into a message here, scoped to the
        /// given project's ID.
        /// </summary>
        private string ValidateGroupName(string n, VMProject inProject)
        {
            if (string.IsNullOrEmpty(n))
            {
                return "The name cannot be empty";
            }
            ModelDatabaseLister.Errors e = Database.Lister.CheckNewGroupName(n, inProject.ID);
            if (e == ModelDatabaseLister.Errors.NameInvalid)
            {
                return "The name is invalid";
            }
            if (e == ModelDatabaseLister.Errors.NameExists)
            {
                return "The name already exists";
            }
            if (e == ModelDatabaseLister.Errors.NameTooLong)
            {
                return "The name is too long";
            }
            return null;
        }
        
        /// <summary>
        /// Returns at once if a job is running or the user declines.
        /// </summary>
        private async Task DeleteProjectInteractiveAsync(VMProject project)
        {
            if (IsBusy)
            {
                return;
            }
            if (mUIServices.MessageBoxes.Show("Delete experiment", $"The experiment \"{project.Name}\" will be deleted, including all its groups and images. Are you sure?", null, MessageIcon.Question, MessageOptions.YesNo) != MessageResult.Yes)
            {
                return;
            }
            VMProject shiftSelect = null;
            // Selects the project shown just before the deleted one. Example: with A, B, C shown,
            // deleting B selects A. Deleting A leaves the selection as it is.
            foreach (VMProject p in ProjectsView.OfType<VMProject>())
            {
                if (p == project)
                {
                    break;
                }
                shiftSelect = p;
            }
            if (shiftSelect != null)
            {
                SelectedProject = shiftSelect;
            }
            Job job = new Job("Delete experiment");
            try
            {
                IsBusy = true;
                // Only the projects list is filled. The groups and frames arguments are null.
                job.Task = Task.Run(() => Database.Lister.DeleteInDatabaseAsync(new[] { project.Model }.ToList(), null, null, job.Cancellation, job.ProgressReport));
                var dia = mUIServices.JobDialogs.DialogFor(job);
                dia.Show();
                await job.Task;
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception ex)
            {
                mUIServices.MessageBoxes.Show("Error", "An error occurred during the operation.", ex.Message, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Asks once, with a singular or plural message. An empty list or a busy workspace returns
        /// without asking.
        /// </summary>
        private async Task DeleteGroupsInteractiveAsync(List<VMGroup> groups)
        {
            if (IsBusy)
            {
                return;
            }
            if (!groups.Any())
            {
                return;
            }
            if (groups.Count == 1)
            {
                VMGroup group = groups.First();
                if (mUIServices.MessageBoxes.Show("Delete group", $"The group \"{group.Name}\" will be deleted, including all images. Are you sure?", null, MessageIcon.Question, MessageOptions.YesNo) != MessageResult.Yes)
                {
                    return;
                }
            }
            else if (mUIServices.MessageBoxes.Show("Delete groups", $"The {groups.Count} selected groups will be deleted, including all images. Are you sure?", null, MessageIcon.Question, MessageOptions.YesNo) != MessageResult.Yes)
            {
                return;
            }
            VMGroup shiftSelect = null;
            // Moves the selection to the group shown just before the first group being deleted.
            foreach (VMGroup g in GroupsView.OfType<VMGroup>())
            {
                if (groups.Contains(g))
                {
                    break; 
                }
                shiftSelect = g;
            }
            if (shiftSelect != null)
            {
                SelectedGroup = shiftSelect;
            }
            Job job = new Job("Delete group");
            try
            {
                IsBusy = true;
                job.Task = Task.Run(() => Database.Lister.DeleteInDatabaseAsync(null, groups.Select(g => g.Model).ToList(), null, job.Cancellation, job.ProgressReport));
                var dia = mUIServices.JobDialogs.DialogFor(job);
                dia.Show();
                await job.Task;
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception ex)
            {
                mUIServices.MessageBoxes.Show("Error", "An error occurred during the operation.", ex.Message, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Public, unlike the other delete methods. The message reads "One frame" for a single
        /// frame and "N frames" otherwise.
        /// </summary>
        public async Task DeleteFramesInteractiveAsync(List<VMFrame> frames)
        {
            if (IsBusy)
            {
                return;
            }
            if (!frames.Any())
            {
                return;
            }
            if (mUIServices.MessageBoxes.Show("Delete frames", $"{(frames.Count > 1 ? $"{frames.Count} frames" : "One frame")} will be deleted. Are you sure?", null, MessageIcon.Question, MessageOptions.YesNo) != MessageResult.Yes)
            {
                return;
            }
            VMFrame shiftSelect = null;
            // Moves the selection to the frame shown just before the first frame being deleted.
            foreach (VMFrame f in FramesView.OfType<VMFrame>())
            {
                if (frames.Contains(f))
                {
                    break;
                }
                shiftSelect = f;
            }
            if (shiftSelect != null) 
            {
                // The setter is used so that listeners are notified of the selection change.
                SelectedFrame = shiftSelect;
            }
            Job job = new Job("Delete frames");
            try
            {
                IsBusy = true;
                job.Task = Task.Run(() => Database.Lister.DeleteInDatabaseAsync(null, null, frames.Select(g => g.Model).ToList(), job.Cancellation, job.ProgressReport));
                var dia = mUIServices.JobDialogs.DialogFor(job);
                dia.Show();
                await job.Task;
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception ex)
            {
                mUIServices.MessageBoxes.Show("Error", "An error occurred during the operation.", ex.Message, MessageIcon.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Disposes the previous operation before replacing it, then updates IsCut on every built
        /// project, group and frame so that the cut marking follows the new operation or its
        /// removal.
        /// </summary>
        private void SetCopyPaste(ModelDatabaseLister.CopyPasteOperation value)
        {
            mCopyPaste?.Dispose();
            mCopyPaste = value;
            mProjects.ForEach(o => o.IsCut = IsCut(o.Model));
            mGroups.ForEach(o => o.IsCut = IsCut(o.Model));
            mFrames.ForEach(o => o.IsCut = IsCut(o.Model));
        }

        /// <summary>
        /// True only for a cut operation whose items contain this exact model object.
        /// </summary>
        private bool IsCut(object item)
        {
            return (mCopyPaste != null && mCopyPaste.Cut && mCopyPaste.Items.Contains(item));
        }

        /// <summary>
        /// The destination's type decides which database's lister is asked and what the target
        /// model is. A null or other destination, or an empty clipboard, gives false.
        /// </summary>
        private bool CanPaste(object destination)
        {
            if (mCopyPaste != null)
            {
                if (destination is VMImageDB)
                {
                    return (destination as VMImageDB).Lister.CanPaste(mCopyPaste, null);
                }
                if (destination is VMProject)
                {
                    VMProject project = destination as VMProject;
                    return project.Database.Lister.CanPaste(mCopyPaste, project.Model);
                }
                if (destination is VMGroup)
                {
                    VMGroup group = destination as VMGroup;
                    return group.Project.Database.Lister.CanPaste(mCopyPaste, group.Model);
                }
            }
            return false;
        }

        private async Task PasteInteractiveAsync(object destination)
        {
            if (IsBusy)
            {
                return;
            }

            // The word names what is pasted into the destination: projects into a database, groups
            // into a project, frames into a group. Example: cutting 3 items into a project gives
            // the job title "Move groups".
            string destinationType = null;
            object destinationModel = null;
            VMImageDB targetDB = null;
            if (destination is VMImageDB)
            {
                targetDB = destination as VMImageDB;
                destinationModel = ((VMImageDB)destination).Model;
                destinationType = "project";
            }
            else if (destination is VMProject)
            {
                targetDB = (destination as VMProject).Database;
                destinationModel = ((VMProject)destination).Model;
                destinationType = "group";
            }
            else if (destination is VMGroup)
            {
                targetDB = (destination as VMGroup).Project.Database;
                destinationModel = ((VMGroup)destination).Model;
                destinationType = "frame";
            }
            
            Job job = new Job($"{(mCopyPaste.Cut ? "Move ": "Copy ")}{destinationType}{(mCopyPaste.ItemCount > 1 ? "s" : "")}");
            try
            {
                IsBusy = true;
                // The database is taken from the destination, so the paste runs in the
                // destination's database.
                job.Task = Task.Run(() => targetDB.Lister.Paste(mCopyPaste, destinationModel, job.Cancellation, job.ProgressReport));
                var dia = mUIServices.JobDialogs.DialogFor(job);
                dia.Show();
                await job.Task;
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception ex)
            {
                mUIServices.MessageBoxes.Show("Error", "An error occurred during the operation.", ex.Message, MessageIcon.Error);
            }
            finally
            {
                // The clipboard is cleared even when the paste fails or is cancelled, so a paste
                // can run only once per copy or cut.
                SetCopyPaste(null);
                IsBusy = false;
            }
        }

        /// <summary>
        /// Tries the experiment GUID first, then the saved IDs. If neither applies, it selects the
        /// first project in the sorted view.
        /// </summary>
        private void SelectRemembered()
        {
            VMProject project;
            if (mRememberedSelections.TryGetValue(Database.GUID, out RememberedSelection sel))
            {
                // If no project matches the experiment GUID, the method falls through to the
                // default selection.
                if (sel.ExperimentGuid is Guid g) 
                {
                    project = Projects.FirstOrDefault(p => p.Model.ExperimentGuid == g);
                    if (project != null)
                    {
                        SelectProjectByProjectID(project.ID);
                        return;
                    }
                }
                else if (sel.ProjectID >= 0)
                {
                    // Each step can switch the parent again: an ID of -1 or Guid.Empty just finds
                    // nothing and leaves the earlier level selected.
                    SelectProjectByProjectID(sel.ProjectID);
                    SelectGroupByGroupID(sel.GroupID);
                    SelectFrameByFrameGUID(sel.FrameGUID);
                    return;
                }
            }
            project = ProjectsView.Cast<VMProject>().FirstOrDefault();
            if (project != null)
            {
                SelectProjects(project.InList());
                SelectedProject = project;
            }
        }

        /// <summary>
        /// Writes -1 and Guid.Empty for empty levels. ExperimentGuid stays null, so restoring takes
        /// the ID path.
        /// </summary>
        private void RememberSelected()
        {
            if (Database != null)
            {
                mRememberedSelections[Database.GUID] = new RememberedSelection()
                {
                    ProjectID = mSelectedProject?.ID ?? -1,
                    GroupID = mSelectedGroup?.ID ?? -1,
                    FrameGUID = mSelectedFrame?.GUID ?? Guid.Empty
                };
            }
        }

        /// <summary>
        /// Either ExperimentGuid is set, or the three IDs are. A ProjectID of -1 means no project
        /// was selected.
        /// </summary>
        private struct RememberedSelection
        {
            public int ProjectID;
            public int GroupID;
            public Guid FrameGUID;
            public Guid? ExperimentGuid;
        }

        /// <summary>
        /// Adds an IsCut flag, which the workspace sets from the clipboard state so cut projects
        /// can be shown differently.
        /// </summary>
        public class VMRegularWorkspaceProject : VMProject
        {
            public VMRegularWorkspaceProject(ModelProject model, VMImageDB db) : base(model, db)
            {
            }

            private bool mIsCut;
            public bool IsCut
            {
                get => mIsCut;
                set => SetProperty(ref mIsCut, value);
            }
        }

        /// <summary>
        /// The group counterpart, with the same IsCut flag.
        /// </summary>
        public class VMRegularWorkspaceGroup : VMGroup
        {
            public VMRegularWorkspaceGroup(ModelGroup model, VMProject project) : base(model, project)
            {
            }

            private bool mIsCut;
            public bool IsCut
            {
                get => mIsCut;
                set => SetProperty(ref mIsCut, value);
            }
        }

        #endregion
    }
}
