/*
 * Reads, adds and renames projects, groups, frames and hologram rows through the table accessors
 * of DB, checking a project or group name before it is added or renamed. Delete, move, copy and
 * import run as operation objects: a Create method builds one, then Perform does the work with a
 * cancellation token and progress. Copies travel down from project to groups, frames, holograms,
 * reconstructions, phase matrices, segmentations, reconstructed images and palettes, cloning each
 * row with CloneRow and its image files with CopyImageObjectFrom. One holograms map, shared by a
 * whole copy, makes sure each source hologram is copied once. Deletion of a frame goes the other
 * way, removing the rows that point to others first and the image files last.
 */
namespace RENRIVAN.ImageDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Data.Linq.Mapping;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using RENRIVAN.Common;

    public partial class ImageDB
    {
        #region Projects and groups

        /// <summary>
        /// The numbers are what callers cast the result to.
        /// </summary>
        public enum ProjectGroupError
        {
            Success = 0,
            NotFound = 1,
            NameExists = 2,
            NameTooLong = 3,
            NameInvalid = 4,
            Unspecified = 5
        }

        /// <summary>
        /// The length of the Name columns of PIProjects and PIGroups.
        /// </summary>
        private const int MaxNameLength = 700;

        public IEnumerable<PIProject> GetProjects()
        {
            return DB.PIProjects.GetProjects();
        }

        public PIProject GetProject(int projectID)
        {
            return DB.PIProjects.GetProjectByProjectID(projectID);
        }

        public IEnumerable<int> GetProjectIDs()
        {
            return DB.PIProjects.GetProjectIDs();
        }

        public ProjectGroupError CheckNewProjectName(string name)
        {
            // Passes 0 as the project to leave out, so the name counts as taken when any project
            // with an ID other than 0 already has it, ignoring case.
            return CheckProjectName(name, 0);
        }

        public ProjectGroupError AddNewProject(string name, DateTime dateTime, out int id)
        {
            // The out value is set to 0 first so that it has a value when the check fails; it is
            // only replaced by the ID that PIProjects.Add returns.
            id = 0;
            var error = CheckNewProjectName(name);
            if (error == ProjectGroupError.Success)
            {
                id = DB.PIProjects.Add(new PIProject { Name = name, CreateDateTime = dateTime });
            }
            return error;
        }

        public ProjectGroupError RenameProject(string newName, int projectID)
        {
            // The project is looked up before the name is checked, so an unknown ID gives NotFound
            // even when the new name is also invalid.
            var project = GetProject(projectID);
            if (project == null)
            {
                return ProjectGroupError.NotFound;
            }
            // Passing the project's own ID leaves its current name out of the comparison, so
            // renaming "Cells" to "cells" passes instead of giving NameExists.
            var error = CheckProjectName(newName, projectID);
            if (error == ProjectGroupError.Success)
            {
                // The fetched row is changed and then written back with Update; nothing is written
                // when the check fails.
                project.Name = newName;
                DB.PIProjects.Update(project);
            }
            return error;
        }

        public void SaveProjectCreateDateTime(int projectID, DateTime dateTime)
        {
            // An unknown project ID is ignored without an error, so a caller cannot tell from this
            // method whether anything was saved.
            var project = GetProject(projectID);
            if (project != null)
            {
                project.CreateDateTime = dateTime;
                DB.PIProjects.Update(project);
            }
        }

        /// <summary>
        /// Guid.Empty stores no experiment.
        /// </summary>
        public void SaveProjectExperimentGuid(int projectID, Guid experiment)
        {
            var project = GetProject(projectID);
            if (project != null)
            {
                project.Experiment = experiment == Guid.Empty ? (Guid?)null : experiment;
                DB.PIProjects.Update(project);
            }
        }

        public int GetNumberOfGroupsInProject(int projectID)
        {
            return DB.PIGroups.GetNumberOfGroupsInProject(projectID);
        }

        public IEnumerable<PIGroup> GetGroups(int projectID)
        {
            return DB.PIGroups.GetGroupsByProjectID(projectID);
        }

        public PIGroup GetGroup(int groupID)
        {
            return DB.PIGroups.GetGroupByGroupID(groupID);
        }

        public IEnumerable<int> GetGroupIDs(IEnumerable<int> projectIDs)
        {
            // The IDs are turned into a list before the query, so the sequence is enumerated once;
            // a null sequence throws at ToList.
            return DB.PIGroups.GetGroupIDsByProjectIDs(projectIDs.ToList());
        }

        public ProjectGroupError CheckNewGroupName(string name, int projectID)
        {
            // Group 0 is left out, so the name is taken when any group of this project already has
            // it; groups in other projects may share it.
            return CheckGroupName(name, projectID, 0);
        }

        public ProjectGroupError AddNewGroup(string name, int projectID, DateTime dateTime, out int id)
        {
            // As for projects, id stays 0 unless the check succeeds and PIGroups.Add returns the
            // new ID.
            id = 0;
            var error = CheckNewGroupName(name, projectID);
            if (error == ProjectGroupError.Success)
            {
                id = DB.PIGroups.Add(projectID, new PIGroup { Name = name, CreateDateTime = dateTime });
            }
            return error;
        }

        public ProjectGroupError RenameGroup(string newName, int groupID)
        {
            // An unknown group gives NotFound before the name is checked.
            var group = GetGroup(groupID);
            if (group == null)
            {
                return ProjectGroupError.NotFound;
            }
            // The check runs in the group's current project and leaves the group itself out, so
            // only its siblings can make the name taken.
            var error = CheckGroupName(newName, group.ProjectID, groupID);
            if (error == ProjectGroupError.Success)
            {
                group.Name = newName;
                DB.PIGroups.Update(group);
            }
            return error;
        }

        public int GetNumberOfFramesInGroup(int groupID)
        {
            return DB.PIFrames.GetNumberOfFramesByGroupID(groupID);
        }

        /// <summary>
        /// Names are compared without regard to case, as the database's unique index on group
        /// names does; projectID or groupID is the one whose own name does not count.
        /// </summary>
        private ProjectGroupError CheckProjectName(string name, int projectID)
        {
            // Validity is checked first and only a valid name is compared with stored ones, so
            // NameInvalid or NameTooLong wins over NameExists. All projects are loaded and
            // compared in memory.
            var error = CheckName(name);
            if (error == ProjectGroupError.Success &&
                GetProjects().Any(p => p.ProjectID != projectID && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                error = ProjectGroupError.NameExists;
            }
            return error;
        }

        private ProjectGroupError CheckGroupName(string name, int projectID, int groupID)
        {
            var error = CheckName(name);
            // Only groups of the given project are compared, which is what makes group names
            // unique per project and not across the database.
            if (error == ProjectGroupError.Success &&
                GetGroups(projectID).Any(g => g.GroupID != groupID && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                error = ProjectGroupError.NameExists;
            }
            return error;
        }

        private static ProjectGroupError CheckName(string name)
        {
            // Null, empty and all-whitespace names are rejected before any length check.
            if (string.IsNullOrWhiteSpace(name))
            {
                return ProjectGroupError.NameInvalid;
            }
            // Length counts UTF-16 characters: 700 passes, 701 gives NameTooLong.
            return name.Length > MaxNameLength ? ProjectGroupError.NameTooLong : ProjectGroupError.Success;
        }

        #endregion

        #region Frames

        public IEnumerable<ImageDBFrame> GetFrames(int groupID)
        {
            // Each row is wrapped in an ImageDBFrame bound to this database; Select is lazy, so
            // the wrapping happens as the caller enumerates.
            return DB.PIFrames.GetFramesByGroupID(groupID).Select(f => new ImageDBFrame(this, f));
        }

        public IEnumerable<ImageDBFrame> GetAllFrames()
        {
            return DB.PIFrames.GetFrames().Select(f => new ImageDBFrame(this, f));
        }

        public IEnumerable<ImageDBFrame> GetAllFramesByTake(Guid take)
        {
            return DB.PIFrames.GetFramesByTake(take).Select(f => new ImageDBFrame(this, f));
        }

        /// <summary>
        /// Null when no frame has this GUID.
        /// </summary>
        public ImageDBFrame GetFrame(Guid guid)
        {
            var frame = DB.PIFrames.GetFrameByGUID(guid);
            return frame == null ? null : new ImageDBFrame(this, frame);
        }

        public ImageDBFrame GetFrame(PIFrame frame)
        {
            return new ImageDBFrame(this, frame);
        }

        public IEnumerable<int> GetFrameIDs(int groupID)
        {
            return DB.PIFrames.GetFrameIDsByGroupID(groupID);
        }

        public ImageDBFrame AddNewFrame(int groupID, DateTime createDateTime, DateTime changeTime, string description,
            Guid? take, int collection, string vesselName, int wellID, double xPos, double yPos, double zPos, int wellPositionIndex,
            string product, string software, int serial, int stageSerial)
        {
            // Generates a new GUID and forwards every other argument unchanged to the overload
            // that takes a GUID.
            return AddNewFrame(groupID, Guid.NewGuid(), createDateTime, changeTime, description, take, collection, vesselName, wellID,
                xPos, yPos, zPos, wellPositionIndex, product, software, serial, stageSerial);
        }

        /// <summary>
        /// The frame is numbered after the highest number in its group.
        /// </summary>
        public ImageDBFrame AddNewFrame(int groupID, Guid frameGUID, DateTime createDateTime, DateTime changeTime, string description,
            Guid? take, int collection, string vesselName, int wellID, double xPos, double yPos, double zPos, int wellPositionIndex,
            string product, string software, int serial, int stageSerial)
        {
            // FrameNumber is one above the group's highest, so with frames numbered up to 4 the
            // new one gets 5.
            var frame = new PIFrame
            {
                GroupID = groupID,
                GUID = frameGUID,
                FrameNumber = DB.PIFrames.GetHighestFrameNumberInGroup(groupID) + 1,
                CreateDateTime = createDateTime,
                ChangeTime = changeTime,
                Description = description,
                Status = 0,
                Take = take,
                Collection = collection,
                VesselName = vesselName,
                WellID = wellID,
                PosX = xPos,
                PosY = yPos,
                PosZ = zPos,
                WellPositionIndex = wellPositionIndex,
                Product = product,
                Software = software,
                Serial = serial,
                StageSerial = stageSerial
            };
            // The row is added first and that row object is then wrapped for the caller.
            DB.PIFrames.Add(frame);
            return new ImageDBFrame(this, frame);
        }

        /// <summary>
        /// The size of the image files of the frame's channels, in kB.
        /// </summary>
        public uint GetFrameStorageSizeKb(ImageDBFrame frame)
        {
            // A long is used for the sum so that totals over 2 GB do not overflow before being
            // divided.
            long bytes = 0;
            foreach (var channel in frame.Channels)
            {
                // The two fluorescence channels share the FlsImage class and differ only by ID.
                var objects = new List<Tuple<ImageObjectClass, int>>
                {
                    Tuple.Create(ImageObjectClass.Hologram, channel.HologramID),
                    Tuple.Create(ImageObjectClass.Matrix, channel.GetPhaseMatrixID()),
                    Tuple.Create(ImageObjectClass.PhaseContrastImage, channel.PhaseContrastID),
                    Tuple.Create(ImageObjectClass.FlsImage, channel.FlsChannelAID),
                    Tuple.Create(ImageObjectClass.FlsImage, channel.FlsChannelBID),
                    Tuple.Create(ImageObjectClass.Panorama, channel.PanoramaID),
                };
                // IDs of 0 or less mark an object the channel does not have and are skipped.
                foreach (var o in objects.Where(o => o.Item2 > 0))
                {
                    // The lengths of all files ImageObjectFiles lists for the object are added up;
                    // FileInfo.Length throws if a listed file does not exist.
                    bytes += ImageObjectFiles(o.Item1, o.Item2, true).Sum(f => new System.IO.FileInfo(f).Length);
                }
            }
            // Integer division truncates, so 1536 bytes count as 1 kB and anything under 1024
            // bytes as 0.
            return (uint)(bytes / 1024);
        }

        #endregion

        #region Holograms, reconstructions and fluorescence images

        public PIHologram GetDBHologram(int hologramID)
        {
            return DB.PIHolograms.GetHologramByHologramID(hologramID);
        }

        /// <summary>
        /// A new hologram row, stored by SaveDBHologram.
        /// </summary>
        public PIHologram CreateNewDBHologram()
        {
            return new PIHologram();
        }

        /// <summary>
        /// Adds a new hologram, which then holds its ID, or updates a stored one.
        /// </summary>
        public void SaveDBHologram(PIHologram hologram)
        {
            // An ID of 0 marks a row that was never stored, so it is added; any other ID updates
            // the stored row.
            if (hologram.HologramID == 0)
            {
                DB.PIHolograms.Add(hologram);
            }
            else
            {
                DB.PIHolograms.Update(hologram);
            }
        }

        public PIFlsImage CreateNewDBFlsImage()
        {
            return new PIFlsImage();
        }

        public void SaveDBFlsImage(PIFlsImage flsImage)
        {
            // Same rule as SaveDBHologram: FlsImageID 0 adds the row, any other ID updates it.
            if (flsImage.FlsImageID == 0)
            {
                DB.PIFlsImages.Add(flsImage);
            }
            else
            {
                DB.PIFlsImages.Update(flsImage);
            }
        }

        /// <summary>
        /// The first reconstruction of the hologram and its phase matrix; with create, a missing
        /// one is added. Either is null when missing and not created.
        /// </summary>
        public void GetReconstructDBObjects(int hologramID, out PIReconstruct reconstruct, out PIPhaseMatrix phaseMatrix, bool create)
        {
            // Only the first reconstruction of the hologram is looked at; further ones are neither
            // read nor created here.
            reconstruct = DB.PIReconstructs.GetFirstReconstructByHologramID(hologramID);
            if (reconstruct == null && create)
            {
                reconstruct = new PIReconstruct { HologramID = hologramID };
                // The reconstruction is stored before the phase matrix is looked up or made, since
                // the matrix refers to it by ReconstructID.
                DB.PIReconstructs.Add(reconstruct);
            }

            // Without a reconstruction there is no matrix to find, so phaseMatrix is null as well.
            phaseMatrix = reconstruct == null ? null : DB.PIPhaseMatrices.GetPhaseMatrixByReconstructID(reconstruct.ReconstructID);
            // A matrix is only created when a reconstruction exists, so with create false and
            // nothing stored both outputs are null.
            if (phaseMatrix == null && reconstruct != null && create)
            {
                phaseMatrix = new PIPhaseMatrix { ReconstructID = reconstruct.ReconstructID };
                DB.PIPhaseMatrices.Add(phaseMatrix);
            }
        }

        public void SaveReconstructDBObjects(PIReconstruct reconstruct, PIPhaseMatrix phaseMatrix)
        {
            // Both rows are written with Update only; they are expected to be stored already, as
            // GetReconstructDBObjects with create makes sure.
            DB.PIReconstructs.Update(reconstruct);
            DB.PIPhaseMatrices.Update(phaseMatrix);
        }

        #endregion

        #region Content operations

        /// <summary>
        /// Deletes projects, groups and frames with everything they hold.
        /// </summary>
        public DeleteContentOperation CreateDeleteContentOperation(List<int> projectIDs, List<int> groupIDs, List<int> frameIDs)
        {
            // The constructor resolves the IDs at once, so what gets deleted reflects the database
            // when the operation is created, not when Perform runs.
            return new DeleteContentOperation(this, projectIDs, groupIDs, frameIDs);
        }

        /// <summary>
        /// Moves groups to other projects and frames to other groups.
        /// </summary>
        public MoveContentOperation CreateMoveContentOperation(Dictionary<int, int> groupsToProjects, Dictionary<int, int> framesToGroups)
        {
            // Nothing is read from the database until Perform, which then writes all moves in one
            // submit.
            return new MoveContentOperation(this, groupsToProjects, framesToGroups);
        }

        /// <summary>
        /// Copies projects to the database root, groups to the projects of groupsToProjects and
        /// frames to the groups of framesToGroups.
        /// </summary>
        public CopyContentOperation CreateCopyContentOperation(List<int> projectIDs, List<int> groupIDs, List<int> frameIDs,
            Dictionary<int, int> groupsToProjects, Dictionary<int, int> framesToGroups)
        {
            // Source and target are both this database, and frame GUIDs are not kept, so every
            // copied frame gets a new GUID.
            return new CopyContentOperation(this, this, projectIDs, groupIDs, frameIDs, groupsToProjects, framesToGroups, false);
        }

        /// <summary>
        /// As a copy, but from another database; with cut, the items then leave the source and
        /// the frames keep their GUIDs.
        /// </summary>
        public ImportOperation CreateImportOperation(ImageDB source, List<int> projectIDs, List<int> groupIDs, List<int> frameIDs,
            Dictionary<int, int> groupsToProjects, Dictionary<int, int> framesToGroups, bool cut)
        {
            // cut is passed to the base as the keep-GUIDs flag, so a cut keeps frame GUIDs while a
            // plain import gives new ones.
            return new ImportOperation(source, this, projectIDs, groupIDs, frameIDs, groupsToProjects, framesToGroups, cut);
        }

        public class DeleteContentOperation
        {
            public List<int> ProjectIDsToDelete { get; } = new List<int>();
            public List<int> GroupIDsToDelete { get; } = new List<int>();
            /// <summary>
            /// Frames without a GUID are listed with Guid.Empty, through GetValueOrDefault.
            /// </summary>
            public List<(Guid FrameGuid, int FrameId)> FramesToDelete { get; } = new List<(Guid FrameGuid, int FrameId)>();

            /// <summary>
            /// Projects that lose groups but stay.
            /// </summary>
            public List<int> AffectedProjectIDs { get; } = new List<int>();

            /// <summary>
            /// Groups that lose frames but stay.
            /// </summary>
            public List<int> AffectedGroupIDs { get; } = new List<int>();

            private readonly ImageDB mDatabase;

            /// <summary>
            /// The groups of the projects and the frames of the groups are deleted with them.
            /// </summary>
            internal DeleteContentOperation(ImageDB database, List<int> projectIDs, List<int> groupIDs, List<int> frameIDs)
            {
                mDatabase = database;
                var db = database.DB;
                // A null list counts as empty for projects, groups and frames alike.
                ProjectIDsToDelete.AddRange(projectIDs ?? new List<int>());
                // Groups named directly and every group of a project to delete; Union drops a
                // group that is in both.
                GroupIDsToDelete.AddRange((groupIDs ?? new List<int>()).Union(db.PIGroups.GetGroupIDsByProjectIDs(ProjectIDsToDelete).ToList()));
                // Only directly named groups mark a project as affected, and only when that
                // project itself stays and is not listed yet.
                foreach (int groupID in groupIDs ?? new List<int>())
                {
                    var group = db.PIGroups.GetGroupByGroupID(groupID);
                    if (group != null && !ProjectIDsToDelete.Contains(group.ProjectID) && !AffectedProjectIDs.Contains(group.ProjectID))
                    {
                        AffectedProjectIDs.Add(group.ProjectID);
                    }
                }
                // Every frame of every group to delete is listed, including groups pulled in
                // through their projects.
                foreach (int groupID in GroupIDsToDelete)
                {
                    FramesToDelete.AddRange(db.PIFrames.GetFramesByGroupID(groupID).ToList().Select(f => (f.GUID.GetValueOrDefault(), f.FrameID)));
                }
                // A directly named frame is only added when its group is not already being
                // deleted, so no frame is listed twice; unknown frame IDs are skipped.
                foreach (int frameID in frameIDs ?? new List<int>())
                {
                    var frame = db.PIFrames.GetFrameByFrameID(frameID);
                    if (frame != null && !GroupIDsToDelete.Contains(frame.GroupID))
                    {
                        FramesToDelete.Add((frame.GUID.GetValueOrDefault(), frame.FrameID));
                        if (!AffectedGroupIDs.Contains(frame.GroupID))
                        {
                            AffectedGroupIDs.Add(frame.GroupID);
                        }
                    }
                }
            }

            public void Perform(CancellationToken cancel, IProgress<ProgressToken> progress = null)
            {
                var pg = new ProgressGenerator(progress);
                // One tick per frame, group and project, scaled to 100 so the last item reaches
                // 100.
                pg.PrepareTicks(FramesToDelete.Count + GroupIDsToDelete.Count + ProjectIDsToDelete.Count, 100);
                // Frames go first, then groups, then projects, so no row is deleted while rows
                // below it still point to it. A cancel stops between items and leaves what is
                // already deleted deleted.
                foreach (var frame in FramesToDelete)
                {
                    cancel.ThrowIfCancellationRequested();
                    // DeleteFrameContent removes the frame's rows and image files; a frame that is
                    // already gone is skipped there.
                    mDatabase.DeleteFrameContent(frame.FrameId);
                    pg.Tick(1);
                }
                foreach (int groupID in GroupIDsToDelete)
                {
                    cancel.ThrowIfCancellationRequested();
                    mDatabase.DB.PIGroups.Delete(groupID);
                    pg.Tick(1);
                }
                foreach (int projectID in ProjectIDsToDelete)
                {
                    cancel.ThrowIfCancellationRequested();
                    mDatabase.DB.PIProjects.Delete(projectID);
                    pg.Tick(1);
                }
            }
        }

        public class MoveContentOperation
        {
            public List<int> MovedGroupIDs { get; } = new List<int>();
            public List<(Guid FrameGuid, int FromGroupId, int ToGroupId)> MovedFrames { get; } = new List<(Guid FrameGuid, int FromGroupId, int ToGroupId)>();

            /// <summary>
            /// Projects and groups that items left or entered.
            /// </summary>
            public List<int> AffectedProjectIDs { get; } = new List<int>();
            public List<int> AffectedGroupIDs { get; } = new List<int>();

            private readonly ImageDB mDatabase;
            private readonly Dictionary<int, int> mGroupsToProjects;
            private readonly Dictionary<int, int> mFramesToGroups;

            internal MoveContentOperation(ImageDB database, Dictionary<int, int> groupsToProjects, Dictionary<int, int> framesToGroups)
            {
                mDatabase = database;
                // Null maps count as empty, so Perform then submits no change.
                mGroupsToProjects = groupsToProjects ?? new Dictionary<int, int>();
                mFramesToGroups = framesToGroups ?? new Dictionary<int, int>();
            }

            /// <summary>
            /// All moves are written together, after the last chance to cancel.
            /// </summary>
            public void Perform(CancellationToken cancel, IProgress<ProgressToken> progress = null)
            {
                // One connection and data context collect all changes, which the single
                // SubmitChanges below writes together.
                using (var conn = mDatabase.DB.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    foreach (var move in mGroupsToProjects)
                    {
                        // Single throws when the group ID does not exist; as nothing has been
                        // submitted yet, no move is written then.
                        var group = dataContext.PIGroups.Single(g => g.GroupID == move.Key);
                        // Both the old and the new project are recorded once each: moving a group
                        // from 3 to 5 gives [3, 5], then one from 5 to 7 adds only 7.
                        AffectedProjectIDs.AddRange(new[] { group.ProjectID, move.Value }.Except(AffectedProjectIDs));
                        group.ProjectID = move.Value;
                        MovedGroupIDs.Add(move.Key);
                    }
                    foreach (var move in mFramesToGroups)
                    {
                        var frame = dataContext.PIFrames.Single(f => f.FrameID == move.Key);
                        AffectedGroupIDs.AddRange(new[] { frame.GroupID, move.Value }.Except(AffectedGroupIDs));
                        // The old group is read for the record before GroupID is changed.
                        MovedFrames.Add((frame.GUID.GetValueOrDefault(), frame.GroupID, move.Value));
                        frame.GroupID = move.Value;
                    }
                    // The last point where a cancel takes effect; after it every move is written
                    // at once or, if the submit fails, none.
                    cancel.ThrowIfCancellationRequested();
                    dataContext.SubmitChanges();
                }
                // Progress only reports 100 when all moves are written; there are no intermediate
                // ticks.
                new ProgressGenerator(progress).Report(100);
            }
        }

        public class CopyContentOperation
        {
            public List<int> NewProjectIDs { get; } = new List<int>();
            public List<int> NewGroupIDs { get; } = new List<int>();
            public List<(Guid FrameGuid, int NewGroupId)> NewFrames { get; } = new List<(Guid FrameGuid, int NewGroupId)>();

            /// <summary>
            /// Projects and groups that received copies.
            /// </summary>
            public List<int> AffectedProjectIDs { get; } = new List<int>();
            public List<int> AffectedGroupIDs { get; } = new List<int>();

            /// <summary>
            /// True once everything has been copied.
            /// </summary>
            public bool Success { get; private set; }

            /// <summary>
            /// Protected so that ImportOperation can pass the same IDs to the delete that follows a
            /// cut.
            /// </summary>
            protected readonly ImageDB mSource;
            protected readonly ImageDB mTarget;
            protected readonly List<int> mProjectIDs;
            protected readonly List<int> mGroupIDs;
            protected readonly List<int> mFrameIDs;
            private readonly Dictionary<int, int> mGroupsToProjects;
            private readonly Dictionary<int, int> mFramesToGroups;
            private readonly bool mKeepFrameGuids;

            internal CopyContentOperation(ImageDB source, ImageDB target, List<int> projectIDs, List<int> groupIDs, List<int> frameIDs,
                Dictionary<int, int> groupsToProjects, Dictionary<int, int> framesToGroups, bool keepFrameGuids)
            {
                mSource = source;
                mTarget = target;
                mProjectIDs = projectIDs ?? new List<int>();
                mGroupIDs = groupIDs ?? new List<int>();
                mFrameIDs = frameIDs ?? new List<int>();
                mGroupsToProjects = groupsToProjects ?? new Dictionary<int, int>();
                mFramesToGroups = framesToGroups ?? new Dictionary<int, int>();
                mKeepFrameGuids = keepFrameGuids;
            }

            public virtual void Perform(CancellationToken cancel, IProgress<ProgressToken> progress = null)
            {
                var pg = new ProgressGenerator(progress);
                // One tick per listed project, group and frame, scaled to 100.
                pg.PrepareTicks(mProjectIDs.Count + mGroupIDs.Count + mFrameIDs.Count, 100);
                // Shared by all three loops and every nested copy, so a hologram that several
                // copied frames refer to is copied only once.
                var holograms = new Dictionary<int, int>();
                foreach (int projectID in mProjectIDs)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Projects go to the root of the target and are not listed as affected, since
                    // they are new.
                    NewProjectIDs.Add(mTarget.CopyProjectFrom(mSource, projectID, mKeepFrameGuids, holograms, cancel));
                    pg.Tick(1);
                }
                foreach (int groupID in mGroupIDs)
                {
                    cancel.ThrowIfCancellationRequested();
                    // The indexer throws KeyNotFoundException when a group has no target project
                    // in the map.
                    int projectID = mGroupsToProjects[groupID];
                    NewGroupIDs.Add(mTarget.CopyGroupFrom(mSource, groupID, projectID, mKeepFrameGuids, holograms, cancel));
                    if (!AffectedProjectIDs.Contains(projectID))
                    {
                        AffectedProjectIDs.Add(projectID);
                    }
                    pg.Tick(1);
                }
                foreach (int frameID in mFrameIDs)
                {
                    cancel.ThrowIfCancellationRequested();
                    int groupID = mFramesToGroups[frameID];
                    var frame = mSource.DB.PIFrames.GetFrameByFrameID(frameID);
                    // The number is read from the target group for each frame, so several frames
                    // copied into one group get consecutive numbers after its highest.
                    NewFrames.Add((mTarget.CopyFrameFrom(mSource, frame, groupID, mTarget.DB.PIFrames.GetHighestFrameNumberInGroup(groupID) + 1, mKeepFrameGuids, holograms), groupID));
                    if (!AffectedGroupIDs.Contains(groupID))
                    {
                        AffectedGroupIDs.Add(groupID);
                    }
                    pg.Tick(1);
                }
                // Set only after every loop has finished; a cancel or failure leaves it false
                // while the items already copied stay in the target.
                Success = true;
            }
        }

        public class ImportOperation : CopyContentOperation
        {
            private readonly bool mCut;

            internal ImportOperation(ImageDB source, ImageDB target, List<int> projectIDs, List<int> groupIDs, List<int> frameIDs,
                Dictionary<int, int> groupsToProjects, Dictionary<int, int> framesToGroups, bool cut)
                : base(source, target, projectIDs, groupIDs, frameIDs, groupsToProjects, framesToGroups, cut)
            {
                mCut = cut;
            }

            /// <summary>
            /// A cut deletes the items from the source only after all are copied.
            /// </summary>
            public override void Perform(CancellationToken cancel, IProgress<ProgressToken> progress = null)
            {
                var pg = new ProgressGenerator(progress);
                // The copy's progress is observed up to 80 when a cut follows and up to 100
                // otherwise.
                base.Perform(cancel, pg.ObserveTo(mCut ? 80 : 100).NewTokenProgress());
                if (mCut)
                {
                    // Runs only after the copy returned without an exception, with the same IDs,
                    // and ignores the cancel token so a started deletion of the source is not
                    // stopped halfway.
                    mSource.CreateDeleteContentOperation(mProjectIDs, mGroupIDs, mFrameIDs).Perform(CancellationToken.None, pg.ObserveTo(100).NewTokenProgress());
                }
            }
        }

        /// <summary>
        /// Removes a frame's rows (its holograms with their reconstructions, phase matrices,
        /// segmentations and own palettes, its phase contrast and fluorescence images and its
        /// panoramas) and their image files. Children go before the rows they point to.
        /// </summary>
        private void DeleteFrameContent(int frameID)
        {
            // Image files are gathered while rows are read and deleted only after the connection
            // is closed and all rows are gone.
            var files = new List<Tuple<ImageObjectClass, int>>();
            using (var conn = DB.GetDBConnection())
            {
                var dataContext = new DataClassesDataContext(conn.Connection);
                var frame = dataContext.PIFrames.SingleOrDefault(f => f.FrameID == frameID);
                if (frame == null)
                {
                    // A frame that no longer exists leaves nothing to delete, rows or files.
                    return;
                }
                // Thumbnail IDs are taken from the channels while the frame row still exists.
                files.AddRange(new ImageDBFrame(this, frame).Channels.Select(c => Tuple.Create(ImageObjectClass.ChannelThumb, c.GetThumbImageID())));

                // Every ID is collected before the first deletion, since the later queries follow
                // links that the deletions remove.
                var panoramaIDs = dataContext.PIPanoramas.Where(p => p.FrameID == frameID).Select(p => p.PanoramaID).ToList();
                var mappings = dataContext.PIPanoramaHolograms.Where(m => panoramaIDs.Contains(m.PanoramaID)).ToList();
                // Holograms of the frame's panoramas plus the frame's own hologram; Union keeps
                // each once.
                var hologramIDs = mappings.Select(m => m.HologramID).Union(frame.HologramID.HasValue ? new[] { frame.HologramID.Value } : new int[0]).ToList();
                var reconstructs = dataContext.PIReconstructs.Where(r => r.HologramID.HasValue && hologramIDs.Contains(r.HologramID.Value)).ToList();
                var reconstructIDs = reconstructs.Select(r => r.ReconstructID).ToList();
                var matrices = dataContext.PIPhaseMatrixes.Where(m => reconstructIDs.Contains(m.ReconstructID)).ToList();
                var matrixIDs = matrices.Select(m => m.PhaseMatrixID).ToList();
                var segmentations = dataContext.PISegmentations.Where(s => s.PhaseMatrixID.HasValue && matrixIDs.Contains(s.PhaseMatrixID.Value)).ToList();
                var segmentationIDs = segmentations.Select(s => s.SegmentationID).ToList();
                var images = dataContext.PIReconstructedImages.Where(i => i.PhaseMatrixID.HasValue && matrixIDs.Contains(i.PhaseMatrixID.Value)).ToList();
                var paletteIDs = images.Where(i => i.PaletteID.HasValue).Select(i => i.PaletteID.Value).ToList();
                // Palettes with Common set to 1 are shared by other images and are kept; only the
                // others are deleted with their items.
                var palettes = dataContext.PIPalettes.Where(p => paletteIDs.Contains(p.PaletteID) && p.Common != 1).ToList();
                var ownPaletteIDs = palettes.Select(p => p.PaletteID).ToList();
                // Only the fluorescence channels the frame actually has.
                var flsIDs = new[] { frame.FlsChannelAID, frame.FlsChannelBID }.Where(i => i.HasValue).Select(i => i.Value).ToList();

                // Each step is submitted on its own so every row goes before the rows it points to.
                dataContext.PISegmentationResults.DeleteAllOnSubmit(dataContext.PISegmentationResults.Where(r => segmentationIDs.Contains(r.SegmentationID)));
                dataContext.PISegmentations.DeleteAllOnSubmit(segmentations);
                dataContext.PIReconstructedImages.DeleteAllOnSubmit(images);
                dataContext.SubmitChanges();
                dataContext.PIPaletteItems.DeleteAllOnSubmit(dataContext.PIPaletteItems.Where(i => ownPaletteIDs.Contains(i.PaletteID)));
                dataContext.PIPhaseMatrixes.DeleteAllOnSubmit(matrices);
                dataContext.PIPanoramaHolograms.DeleteAllOnSubmit(mappings);
                dataContext.SubmitChanges();
                dataContext.PIPalettes.DeleteAllOnSubmit(palettes);
                dataContext.PIReconstructs.DeleteAllOnSubmit(reconstructs);
                dataContext.PIPanoramas.DeleteAllOnSubmit(dataContext.PIPanoramas.Where(p => p.FrameID == frameID));
                dataContext.SubmitChanges();
                // The frame row goes before the holograms and images it points to, which are
                // removed in the next step.
                dataContext.PIFrames.DeleteOnSubmit(frame);
                dataContext.SubmitChanges();
                dataContext.PIHolograms.DeleteAllOnSubmit(dataContext.PIHolograms.Where(h => hologramIDs.Contains(h.HologramID)));
                dataContext.PIFlsImages.DeleteAllOnSubmit(dataContext.PIFlsImages.Where(f => flsIDs.Contains(f.FlsImageID)));
                dataContext.PIPhContrastImages.DeleteAllOnSubmit(dataContext.PIPhContrastImages.Where(p => p.PhContrastImageID == frame.PhContrastImageID));
                dataContext.SubmitChanges();

                files.AddRange(hologramIDs.Select(id => Tuple.Create(ImageObjectClass.Hologram, id)));
                files.AddRange(matrixIDs.Select(id => Tuple.Create(ImageObjectClass.Matrix, id)));
                files.AddRange(panoramaIDs.Select(id => Tuple.Create(ImageObjectClass.Panorama, id)));
                files.AddRange(flsIDs.Select(id => Tuple.Create(ImageObjectClass.FlsImage, id)));
                if (frame.PhContrastImageID.HasValue)
                {
                    files.Add(Tuple.Create(ImageObjectClass.PhaseContrastImage, frame.PhContrastImageID.Value));
                }
            }
            // Files are deleted only after every submit succeeded; an exception before this leaves
            // all files in place.
            foreach (var file in files)
            {
                DeleteImageObject(file.Item1, file.Item2);
            }
        }

        /// <summary>
        /// Copies a project with its groups and frames to the root of this database, under a
        /// name not in use yet.
        /// </summary>
        private int CopyProjectFrom(ImageDB source, int projectID, bool keepFrameGuids, Dictionary<int, int> holograms, CancellationToken cancel)
        {
            // The clone has no database-generated key; its name is made free in this database
            // before it is added.
            var project = CloneRow(source.GetProject(projectID));
            // Only NameExists keeps looking for another name; a name that is too long or invalid
            // is used as it is. With "Cells" and "Cells - Copy" taken, the result is "Cells - Copy
            // (2)".
            project.Name = UniqueName(project.Name, name => CheckNewProjectName(name) == ProjectGroupError.NameExists);
            int newProjectID = DB.PIProjects.Add(project);
            // The group IDs are read into a list before copying, so rows added during the copy are
            // not enumerated.
            foreach (int groupID in source.GetGroups(projectID).Select(g => g.GroupID).ToList())
            {
                cancel.ThrowIfCancellationRequested();
                CopyGroupFrom(source, groupID, newProjectID, keepFrameGuids, holograms, cancel);
            }
            return newProjectID;
        }

        private int CopyGroupFrom(ImageDB source, int groupID, int projectID, bool keepFrameGuids, Dictionary<int, int> holograms, CancellationToken cancel)
        {
            var group = CloneRow(source.GetGroup(groupID));
            // Names are made free within the target project only, where group names must differ.
            group.Name = UniqueName(group.Name, name => CheckNewGroupName(name, projectID) == ProjectGroupError.NameExists);
            int newGroupID = DB.PIGroups.Add(projectID, group);
            foreach (var frame in source.DB.PIFrames.GetFramesByGroupID(groupID).ToList())
            {
                cancel.ThrowIfCancellationRequested();
                // Frames of a copied group keep the frame numbers they had in the source group.
                CopyFrameFrom(source, frame, newGroupID, frame.FrameNumber, keepFrameGuids, holograms);
            }
            return newGroupID;
        }

        /// <summary>
        /// Copies a frame with all its rows and image files into a group of this database;
        /// returns the copy's GUID. Thumbnails are not copied: they are made again when asked for.
        /// </summary>
        private Guid CopyFrameFrom(ImageDB source, PIFrame frame, int groupID, int? frameNumber, bool keepGuid, Dictionary<int, int> holograms)
        {
            var copy = CloneRow(frame);
            copy.GroupID = groupID;
            copy.FrameNumber = frameNumber;
            // Keeping the GUID lets an imported and cut frame keep its identity; otherwise the
            // copy is a new frame.
            copy.GUID = keepGuid ? frame.GUID : Guid.NewGuid();
            // The referenced rows are copied first, so the clone points to rows in this database
            // before it is added.
            copy.HologramID = CopyHologramFrom(source, frame.HologramID, holograms);
            copy.PhContrastImageID = CopyPhContrastImageFrom(source, frame.PhContrastImageID);
            copy.FlsChannelAID = CopyFlsImageFrom(source, frame.FlsChannelAID);
            copy.FlsChannelBID = CopyFlsImageFrom(source, frame.FlsChannelBID);
            int newFrameID = DB.PIFrames.Add(copy);

            foreach (var panorama in source.DB.PIPanoramas.GetPanoramasByFrameID(frame.FrameID).ToList())
            {
                var panoramaCopy = CloneRow(panorama);
                panoramaCopy.FrameID = newFrameID;
                int newPanoramaID = DB.PIPanoramas.Add(panoramaCopy);
                CopyImageObjectFrom(source, ImageObjectClass.Panorama, panorama.PanoramaID, newPanoramaID);
                // Each panorama's hologram links are mapped through the holograms map to the
                // copied holograms and added as one list.
                DB.PIPanoramaHolograms.Add(source.DB.PIPanoramaHolograms.GetHologramsByPanoramaID(panorama.PanoramaID).ToList()
                    .Select(h => new PIPanoramaHologram { PanoramaID = newPanoramaID, HologramID = CopyHologramFrom(source, h.HologramID, holograms).Value })
                    .ToList());
            }
            // A frame without a GUID gives Guid.Empty here.
            return copy.GUID.GetValueOrDefault();
        }

        private int? CopyPhContrastImageFrom(ImageDB source, int? phContrastImageID)
        {
            // A null ID or a missing row gives null, so the copy has no phase contrast image.
            var image = phContrastImageID.HasValue ? source.DB.PIPhContrastImages.GetPhContrastImageByPhContrastImageID(phContrastImageID.Value) : null;
            if (image == null)
            {
                return null;
            }
            // The row is added first because its new ID names the copied image file.
            int newID = DB.PIPhContrastImages.Add(CloneRow(image));
            CopyImageObjectFrom(source, ImageObjectClass.PhaseContrastImage, phContrastImageID.Value, newID);
            return newID;
        }

        private int? CopyFlsImageFrom(ImageDB source, int? flsImageID)
        {
            var image = flsImageID.HasValue ? source.DB.PIFlsImages.GetFlsImageByID(flsImageID.Value) : null;
            if (image == null)
            {
                return null;
            }
            // As for phase contrast images: the row is added, then its file is copied under the
            // new ID.
            int newID = DB.PIFlsImages.Add(CloneRow(image));
            CopyImageObjectFrom(source, ImageObjectClass.FlsImage, flsImageID.Value, newID);
            return newID;
        }

        /// <summary>
        /// Copies a hologram with its reconstructions, phase matrices, segmentations and
        /// colourings. holograms maps the source IDs already copied, so a hologram is copied once
        /// per operation. The background and reference holograms it names are copied along when
        /// they come from another database.
        /// </summary>
        private int? CopyHologramFrom(ImageDB source, int? hologramID, Dictionary<int, int> holograms)
        {
            if (!hologramID.HasValue)
            {
                return null;
            }
            // A hologram already copied in this operation returns the existing copy's ID, so no
            // second copy is made.
            if (holograms.TryGetValue(hologramID.Value, out int copied))
            {
                return copied;
            }
            var hologram = source.GetDBHologram(hologramID.Value);
            if (hologram == null)
            {
                return null;
            }
            var copy = CloneRow(hologram);
            // Within one database the background and reference IDs still name valid holograms and
            // are kept; across databases they are copied so the IDs name rows in this database.
            if (source != this)
            {
                // IDs of 0 or less are kept as they are, and an ID equal to the hologram's own is
                // not followed.
                copy.NoObjectHologramID = hologram.NoObjectHologramID > 0 && hologram.NoObjectHologramID != hologramID ? CopyHologramFrom(source, hologram.NoObjectHologramID, holograms) : hologram.NoObjectHologramID;
                copy.ReferenceHologramID = hologram.ReferenceHologramID > 0 && hologram.ReferenceHologramID != hologramID ? CopyHologramFrom(source, hologram.ReferenceHologramID, holograms) : hologram.ReferenceHologramID;
            }
            int newID = DB.PIHolograms.Add(copy);
            // Recorded right after Add, before the reconstructions are copied, so any later
            // reference to this hologram reuses the copy.
            holograms[hologramID.Value] = newID;
            CopyImageObjectFrom(source, ImageObjectClass.Hologram, hologramID.Value, newID);

            foreach (var reconstruct in source.DB.PIReconstructs.GetReconstructsByHologramID(hologramID.Value).ToList())
            {
                var reconstructCopy = CloneRow(reconstruct);
                reconstructCopy.HologramID = newID;
                int newReconstructID = DB.PIReconstructs.Add(reconstructCopy);
                // A reconstruction without a phase matrix is copied on its own, with nothing below
                // it.
                var matrix = source.DB.PIPhaseMatrices.GetPhaseMatrixByReconstructID(reconstruct.ReconstructID);
                if (matrix == null)
                {
                    continue;
                }
                var matrixCopy = CloneRow(matrix);
                matrixCopy.ReconstructID = newReconstructID;
                int newMatrixID = DB.PIPhaseMatrices.Add(matrixCopy);
                CopyImageObjectFrom(source, ImageObjectClass.Matrix, matrix.PhaseMatrixID, newMatrixID);

                var segmentation = source.DB.PISegmentations.GetSegmentationByPhaseMatrixID(matrix.PhaseMatrixID);
                if (segmentation != null)
                {
                    // The segmentation is added under the new matrix ID, and its result under the
                    // new segmentation ID.
                    int newSegmentationID = DB.PISegmentations.Add(newMatrixID, CloneRow(segmentation));
                    var result = source.DB.PISegmentationResults.GetSegmentationResultBySegmentationID(segmentation.SegmentationID);
                    if (result != null)
                    {
                        DB.PISegmentationResults.Add(newSegmentationID, CloneRow(result));
                    }
                }

                var image = source.DB.PIReconstructedImages.GetReconstructedImageByPhaseMatrixID(matrix.PhaseMatrixID);
                if (image != null)
                {
                    var imageCopy = CloneRow(image);
                    // The palette is resolved first, so the copied image refers to a palette valid
                    // in this database.
                    imageCopy.PaletteID = CopyPaletteFrom(source, image.PaletteID);
                    DB.PIReconstructedImages.Add(newMatrixID, imageCopy);
                }
            }
            return newID;
        }

        /// <summary>
        /// A common palette stays shared within one database; any other palette is copied with
        /// its items.
        /// </summary>
        private int? CopyPaletteFrom(ImageDB source, int? paletteID)
        {
            var palette = paletteID.HasValue ? source.DB.PIPalettes.GetPaletteByPaletteID(paletteID.Value) : null;
            // A null ID or missing palette gives null, and a common palette within the same
            // database keeps its ID; across databases even a common palette is copied.
            if (palette == null || (palette.Common == 1 && source == this))
            {
                return palette?.PaletteID;
            }
            int newID = DB.PIPalettes.Add(CloneRow(palette));
            // The palette's items are cloned and set as the list of the new palette.
            DB.PIPaletteItems.SetListForPalette(newID, source.DB.PIPaletteItems.GetPaletteItemsByPaletteID(paletteID.Value).Select(CloneRow).ToList());
            return newID;
        }

        /// <summary>
        /// A new row holding the source row's column values, all but a database generated key.
        /// </summary>
        private static T CloneRow<T>(T source) where T : new()
        {
            // T needs a public parameterless constructor. Only properties carrying a
            // ColumnAttribute are copied, so association properties stay unset and generated keys
            // keep their default.
            var copy = new T();
            foreach (var property in typeof(T).GetProperties())
            {
                var column = property.GetCustomAttribute<ColumnAttribute>();
                if (column != null && !column.IsDbGenerated)
                {
                    property.SetValue(copy, property.GetValue(source));
                }
            }
            return copy;
        }

        /// <summary>
        /// name, else "name - Copy", else "name - Copy (2)" and so on, the first that is free.
        /// </summary>
        private static string UniqueName(string name, Func<string, bool> exists)
        {
            string unique = name;
            // The name itself is tried first; i = 1 gives "name - Copy" and i = 2 gives "name -
            // Copy (2)", until exists returns false.
            for (int i = 1; exists(unique); i++)
            {
                unique = name + " - Copy" + (i > 1 ? " (" + i + ")" : "");
            }
            return unique;
        }

        #endregion
    }
}
