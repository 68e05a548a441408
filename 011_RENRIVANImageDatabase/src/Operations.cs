/*
 * Provides one object for every read and write against the image database, grouped into one nested
 * class per table. `Open` picks a connection manager from the globally selected database edition
 * and keeps it until `Close` or the next `Open`. Each table class holds a back-reference to this
 * object and asks `GetDBConnection` for a fresh connection on every call. Single-row methods
 * dispose that connection before returning. Methods that return sequences hand the connection to
 * `Wrap` together with a lazily run query. `Open` must succeed before any table method runs;
 * otherwise `GetDBConnection` throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Linq;
using System.Data.SqlServerCe;
using RENRIVAN.ImageDatabase.Utility;
using RENRIVAN.Common;

namespace RENRIVAN.ImageDatabase
{
    /// <summary>
    /// Owns the connection manager and exposes one table-access object per table through the public
    /// PI fields. The constructor only builds those objects; no connection exists until `Open`
    /// returns true.
    /// </summary>
    public class Operations
    {
        /// <summary>
        /// Guards `mDBConnectionHandler`, so that `Open`, `Close` and `GetDBConnection` never see a
        /// manager that is half started or half stopped. C# `lock` is re-entrant on the same
        /// thread, which lets `Open` call `Close` while already holding it.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Each table-access object is created once in the constructor with `ops` pointing back
        /// here, so each of them reaches the shared connection manager through `GetDBConnection`.
        /// </summary>
        public Frames PIFrames;
        public Groups PIGroups;
        public Holograms PIHolograms;
        public Palettes PIPalettes;
        public PalettesItems PIPaletteItems;
        public PhaseMatrices PIPhaseMatrices;
        public PhContrastImages PIPhContrastImages;
        public FLSImages PIFlsImages;
        public Projects PIProjects;
        public Reconstructs PIReconstructs;
        public ReconstructedImages PIReconstructedImages;
        public Segmentations PISegmentations;
        public SegmentationResults PISegmentationResults;
        public Panoramas PIPanoramas;
        public PanoramaHolograms PIPanoramaHolograms;

        /// <summary>
        /// Raised from `GetDBConnection` when an open manager fails to hand out a connection.
        /// Handlers run while `lockObject` is still held, just before the original exception is
        /// rethrown.
        /// </summary>
        public event Action UnexpectedConnectFail;
        /// <summary>
        /// Passed unchanged to whichever connection manager `Open` creates; it is fixed at
        /// construction, so every reopen targets the same database.
        /// </summary>
        private string mDBFilePath;

        /// <summary>
        /// Null while closed. It is set only after a manager's `Start` has succeeded and is cleared
        /// by `Close`, so a non-null value means a started manager.
        /// </summary>
        private IConnectionManager mDBConnectionHandler;

        /// <summary>
        /// Stores the path and wires every table object to this instance. Nothing touches the
        /// database here, so a bad path shows up only when `Open` is called.
        /// </summary>
        public Operations(string dbFilePath)
        {
            mDBFilePath = dbFilePath;

            PIFrames = new Frames { ops = this };
            PIGroups = new Groups { ops = this };
            PIHolograms = new Holograms { ops = this };
            PIPalettes = new Palettes { ops = this };
            PIPaletteItems = new PalettesItems { ops = this };
            PIPhaseMatrices = new PhaseMatrices { ops = this };
            PIPhContrastImages = new PhContrastImages { ops = this };
            PIFlsImages = new FLSImages { ops = this };
            PIProjects = new Projects { ops = this };
            PIReconstructs = new Reconstructs { ops = this };
            PIReconstructedImages = new ReconstructedImages { ops = this };
            PISegmentations = new Segmentations { ops = this };
            PISegmentationResults = new SegmentationResults { ops = this };
            PIPanoramas = new Panoramas { ops = this };
            PIPanoramaHolograms = new PanoramaHolograms { ops = this };
        }

        /// <summary>
        /// Returns true once a new manager has started and false if `Start` throws. Any previously
        /// open manager is stopped first, so a failed reopen leaves the database closed rather than
        /// still on the old connection.
        /// </summary>
        public bool Open()
        {
            lock (lockObject)
            {
                // Stops and drops any current manager before a new one is built, so two managers
                // never stay alive at once. This works inside the lock because the lock is
                // re-entrant.
                Close();
                IConnectionManager connectionManager;
                // The edition chosen in global settings decides the manager type. The LocalDb
                // edition gets a `SqlConnectionManager` in `InitialCatalog` mode, and any other
                // edition gets a SQL CE manager on the same path.
                if (GlobalSetting.SelectedDatabase.Edition == DatabaseEdition.LocalDb.Edition)
                {
                    connectionManager = new SqlConnectionManager(mDBFilePath, ConnectionType.InitialCatalog);
                }
                else
                {
                    connectionManager = new SqlCeConnectionManager(mDBFilePath);
                }
                try
                {
                    // If `Start` throws, the assignment below is skipped, so
                    // `mDBConnectionHandler` stays null and later `GetDBConnection` calls report a
                    // closed database.
                    connectionManager.Start();
                    mDBConnectionHandler = connectionManager;
                    return true;
                }
                catch
                {
                    // Stops the manager that failed to start before reporting false. The exception
                    // itself is swallowed, so callers see only the boolean.
                    connectionManager.Stop();
                    return false;
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly: when nothing is open it does nothing. After it runs, every
        /// table method throws `InvalidOperationException` until `Open` succeeds again.
        /// </summary>
        public void Close()
        {
            lock (lockObject)
            {
                if (mDBConnectionHandler != null)
                {
                    mDBConnectionHandler.Stop();
                    mDBConnectionHandler = null;
                }
            }
        }

        /// <summary>
        /// Every table method goes through here. It throws `InvalidOperationException` when closed;
        /// otherwise it returns a new wrapped connection from the manager, which the caller must
        /// dispose either directly or through `Wrap`.
        /// </summary>
        public IWrappedDbConnection GetDBConnection()
        {
            lock (lockObject)
            {
                // A closed database is reported as an `InvalidOperationException`, not as a
                // connection failure, so `UnexpectedConnectFail` is not raised in this case.
                if (mDBConnectionHandler == null)
                {
                    throw new InvalidOperationException("Database is closed");
                }
                try
                {
                    return mDBConnectionHandler.OpenConnection();
                }
                catch
                {
                    // Notifies listeners about a manager that was open but could not produce a
                    // connection. `throw;` then rethrows the original exception with its stack, so
                    // callers still see the real error.
                    UnexpectedConnectFail?.Invoke();
                    throw;
                }
            }
        }

        /// <summary>
        /// Base for the nested table classes; it only carries the back-reference used to obtain
        /// connections.
        /// </summary>
        public class TableOperations
        {
            /// <summary>
            /// Set by the `Operations` constructor through an object initializer. Table methods
            /// dereference it on every call.
            /// </summary>
            public Operations ops;
        }

        /// <summary>
        /// Insert, delete, update and lookup for hologram rows. Writes use `DataClassesDataContext`
        /// and the ID lookup uses PetaPoco SQL.
        /// </summary>
        public class Holograms : TableOperations
        {
            /// <summary>
            /// Inserts the hologram and returns its `HologramID` as it stands after
            /// `SubmitChanges`, read from the same object that was inserted.
            /// </summary>
            public int Add(PIHologram hologram)
            {
                // Unlike the other `Add` methods, any failure here, including a closed database,
                // reaches the caller as a plain `Exception` with a fixed message and the real
                // error as `InnerException`.
                try
                {
                    using (var conn = ops.GetDBConnection())
                    {
                        var dataContext = new DataClassesDataContext(conn.Connection);
                        dataContext.PIHolograms.InsertOnSubmit(hologram);
                        dataContext.SubmitChanges();

                        // The key is read from the entity after `SubmitChanges`, so it reflects
                        // whatever value the mapping wrote back during the insert.
                        return hologram.HologramID;
                    }
                }
                catch (Exception error)
                {
                    throw new Exception("Error adding hologram to database", error);
                }
            }

            /// <summary>
            /// `First` throws `InvalidOperationException` when no hologram has this ID, so deleting
            /// a missing ID fails instead of being ignored.
            /// </summary>
            public void Delete(int hologramID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    // The row is loaded into this context first because `DeleteOnSubmit` needs an
                    // entity that the same context has attached.
                    dataContext.PIHolograms.DeleteOnSubmit(dataContext.PIHolograms.First(c => c.HologramID == hologramID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Loads the stored row by the passed object's ID and copies the listed fields onto it;
            /// `SubmitChanges` then writes the change. A missing ID is silently ignored, and the
            /// passed object is never attached.
            /// </summary>
            public void Update(PIHologram hologram)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevHologram = dataContext.PIHolograms.FirstOrDefault(c => c.HologramID == hologram.HologramID);
                    if (prevHologram != null)
                    {
                        // Only the columns listed in `CopyValues` are written; any other column
                        // keeps its stored value.
                        CopyValues(prevHologram, hologram);
                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Finds the row whose ID matches `hologram` but takes every value from `source`. One
            /// stored hologram can thus receive another object's settings while its own key and
            /// unlisted columns stay the same.
            /// </summary>
            public void UpdateFrom(PIHologram hologram, PIHologram source)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevHologram = dataContext.PIHolograms.FirstOrDefault(c => c.HologramID == hologram.HologramID);
                    if (prevHologram != null)
                    {
                        CopyValues(prevHologram, source);
                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Returns null when no row matches, because PetaPoco's `FirstOrDefault` returns the
            /// default for a reference type.
            /// </summary>
            public PIHologram GetHologramByHologramID(int hologramID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    // The query uses PetaPoco's positional `@0` parameter, so the ID is sent as a
                    // parameter rather than spliced into the SQL text.
                    var dataBase = new PetaPoco.Database(conn.Connection);
                    return dataBase.FirstOrDefault<PIHologram>("SELECT * FROM PIHolograms where HologramID=@0", hologramID);
                }
            }

            /// <summary>
            /// Shared by `Update` and `UpdateFrom`. It copies every listed column except
            /// `HologramID` itself, which is why `dest` keeps its key after the copy.
            /// </summary>
            void CopyValues(PIHologram dest, PIHologram source)
            {
                dest.CreateDateTime = source.CreateDateTime;
                dest.ExposureTime = source.ExposureTime;
                dest.Gain = source.Gain;
                dest.LaserWaveLength = source.LaserWaveLength;
                dest.Lens = source.Lens;
                dest.MicroscopeType = source.MicroscopeType;
                dest.CameraPixelSize = source.CameraPixelSize;
                dest.QualityMean = source.QualityMean;
                dest.QualitySD = source.QualitySD;
                dest.RefIndexMedium = source.RefIndexMedium;
                dest.RefIndexObject = source.RefIndexObject;
                dest.RelativeImagePlacementCenterX = source.RelativeImagePlacementCenterX;
                dest.RelativeImagePlacementCenterY = source.RelativeImagePlacementCenterY;
                dest.RelativeAFCenterX = source.RelativeAFCenterX;
                dest.RelativeAFCenterY = source.RelativeAFCenterY;
                dest.XYScaleFactor = source.XYScaleFactor;
                dest.NoObjectHologramID = source.NoObjectHologramID;
                dest.ReconstructionFocalLength = source.ReconstructionFocalLength;
                dest.ImageWidth = source.ImageWidth;
                dest.ImageHeight = source.ImageHeight;
                dest.ImageMinSizeFocalDistance = source.ImageMinSizeFocalDistance;
                dest.ImageMaxSizeFocalDistance = source.ImageMaxSizeFocalDistance;
                dest.UmPerPixel = source.UmPerPixel;
                dest.Quadrant = source.Quadrant;
                dest.ReferenceHologramID = source.ReferenceHologramID;
                dest.ExposureTimeMs = source.ExposureTimeMs;
                dest.LaserType = source.LaserType;
                dest.LensNA = source.LensNA;
                dest.QuadrantRotation = source.QuadrantRotation;
                dest.WaveLengthMatching = source.WaveLengthMatching;
            }
        }

        /// <summary>
        /// Access to group rows, each of which belongs to a project through `ProjectID`. Several
        /// lookups return lazily enumerated sequences.
        /// </summary>
        public class Groups : TableOperations
        {
            /// <summary>
            /// Overwrites `group.ProjectID` with the argument before inserting, so the value
            /// already on the object is ignored. For example, a group carrying `ProjectID` 3 passed
            /// with `projectID` 5 is stored under 5.
            /// </summary>
            public int Add(int projectID, PIGroup group)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    group.ProjectID = projectID;
                    dataContext.PIGroups.InsertOnSubmit(group);
                    dataContext.SubmitChanges();
                    return group.GroupID;
                }
            }

            public void Delete(int groupID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIGroups.DeleteOnSubmit(dataContext.PIGroups.First(c => c.GroupID == groupID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Copies only `Name`, `CreateDateTime` and `Type`, so this method never moves a group
            /// to another project. An ID with no row is ignored.
            /// </summary>
            public void Update(PIGroup group)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    // `SingleOrDefault` returns null for no match but throws if more than one row
                    // has the ID.
                    var prevGroup = dataContext.PIGroups.SingleOrDefault(c => c.GroupID == group.GroupID);
                    if (prevGroup != null)
                    {
                        {
                            prevGroup.Name = group.Name;
                            prevGroup.CreateDateTime = group.CreateDateTime;
                            prevGroup.Type = group.Type;
                            dataContext.SubmitChanges();
                        }
                    }
                }
            }

            public PIGroup GetGroupByGroupID(int groupID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataBase = new PetaPoco.Database(conn.Connection);
                    return dataBase.FirstOrDefault<PIGroup>("SELECT * FROM PIGroups where GroupID=@0", groupID);
                }
            }

            /// <summary>
            /// The LINQ query runs only when the caller enumerates the result, so the connection
            /// cannot be disposed here. It is passed to `Wrap` with the query instead of being
            /// closed by a `using` block.
            /// </summary>
            public IEnumerable<int> GetGroupIDsByProjectID(int projectID)
            {
                var conn = ops.GetDBConnection();
                var dataContext = new NoTrackingDataContext(conn.Connection);
                // LINQ to SQL translates the `where` into SQL, so filtering happens in the
                // database, not in memory.
                return (from @group in dataContext.PIGroups
                        where @group.ProjectID == projectID
                        select @group.GroupID).Wrap(conn);
                
            }

            /// <summary>
            /// `projectIDs.Contains` becomes an SQL `IN` list, so the caller's sequence is read
            /// when the query runs. An empty sequence yields no groups.
            /// </summary>
            public IEnumerable<int> GetGroupIDsByProjectIDs(IEnumerable<int> projectIDs)
            {
                var conn = ops.GetDBConnection();
                var dataContext = new NoTrackingDataContext(conn.Connection);
                return (from @group in dataContext.PIGroups
                        where projectIDs.Contains(@group.ProjectID)
                        select @group.GroupID).Wrap(conn);
            }

            public IEnumerable<PIGroup> GetGroupsByProjectID(int projectID)
            {
                var conn = ops.GetDBConnection();
                var dataContext = new NoTrackingDataContext(conn.Connection);
                return (from @group in dataContext.PIGroups
                        where @group.ProjectID == projectID
                        select @group).Wrap(conn);
                
            }

            /// <summary>
            /// Returns null when no group in the project has that name. `SingleOrDefault` throws if
            /// a project holds two groups with the same name.
            /// </summary>
            public PIGroup GetGroupByNameAndProjectID(string name, int projectID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIGroups.SingleOrDefault(c => c.ProjectID == projectID && c.Name == name);
                }
            }

            /// <summary>
            /// The count is computed by the database. A project with no groups, or a project ID
            /// that does not exist, gives 0.
            /// </summary>
            public int GetNumberOfGroupsInProject(int projectID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIGroups.Count(g => g.ProjectID == projectID);
                }
            }

            public int GetNumberOfGroups()
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIGroups.Count();
                }
            }

            /// <summary>
            /// Streams every group through a PetaPoco query. Its connection is handed to `Wrap`
            /// rather than disposed here.
            /// </summary>
            public IEnumerable<PIGroup> GetGroups()
            {
                var conn = ops.GetDBConnection();
                var db = new PetaPoco.Database(conn.Connection);
                return db.Query<PIGroup>("SELECT * FROM PIGroups").Wrap(conn);
            }

            /// <summary>
            /// An iterator method, so nothing runs until the result is enumerated. It then reads
            /// every group and keeps those whose ID appears in `groupIDs`. Duplicate IDs in the
            /// argument do not duplicate the output, and the order follows the table, not the
            /// argument.
            /// </summary>
            public IEnumerable<PIGroup> GetGroups(IEnumerable<int> groupIDs)
            {
                // `groupIDs.Contains` is evaluated once per group in memory, so a plain list is
                // scanned again for every row. For example, 1,000 groups checked against a 50-item
                // list means up to 50,000 comparisons.
                IEnumerable<PIGroup> groups = GetGroups();
                foreach (PIGroup group in groups)
                {
                    if(groupIDs.Contains(group.GroupID)) yield return group;
                }
            }
        }

        /// <summary>
        /// Access to the colour stops of a palette. Each item stores `R`, `G`, `B`, `Position` and
        /// `Width`, and is linked to its palette through `PaletteID`.
        /// </summary>
        public class PalettesItems : TableOperations
        {
            /// <summary>
            /// Forces `PaletteID` to the argument before inserting, so the item always lands in the
            /// palette given here.
            /// </summary>
            public int Add(int paletteID, PIPaletteItem paletteItem)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    paletteItem.PaletteID = paletteID;
                    dataContext.PIPaletteItems.InsertOnSubmit(paletteItem);
                    dataContext.SubmitChanges();
                    return paletteItem.PaletteItemID;
                }
            }

            public void Delete(int paletteItemID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPaletteItems.DeleteOnSubmit(dataContext.PIPaletteItems.First(c => c.PaletteItemID == paletteItemID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Copies the colour and geometry fields but not `PaletteID`, so an update never moves
            /// an item to another palette.
            /// </summary>
            public void Update(PIPaletteItem paletteItem)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevPaletteItem = dataContext.PIPaletteItems.SingleOrDefault(c => c.PaletteItemID == paletteItem.PaletteItemID);
                    if (prevPaletteItem != null)
                    {
                        prevPaletteItem.R = paletteItem.R;
                        prevPaletteItem.G = paletteItem.G;
                        prevPaletteItem.B = paletteItem.B;
                        prevPaletteItem.Position = paletteItem.Position;
                        prevPaletteItem.Width = paletteItem.Width;
                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// A raw SQL query against the `PIPaletteItem` table, read lazily; the connection
            /// travels with the result through `Wrap`.
            /// </summary>
            public IEnumerable<PIPaletteItem> GetPaletteItemsByPaletteID(int paletteID)
            {
                var conn = ops.GetDBConnection();
                var dataBase = new PetaPoco.Database(conn.Connection);
                return dataBase.Query<PIPaletteItem>("SELECT * FROM PIPaletteItem where PaletteID=@0", paletteID).Wrap(conn);
            }

            /// <summary>
            /// Returns null when the palette has no items. No ordering is requested, so which item
            /// counts as first is not defined here.
            /// </summary>
            public PIPaletteItem GetFirstPaletteItemByPaletteID(int paletteID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIPaletteItems.FirstOrDefault(c => c.PaletteID == paletteID);
                }
            }

            /// <summary>
            /// Replaces the palette's whole item list. All stored items for the palette are
            /// deleted, each new item is stamped with `paletteID`, and the new list is inserted. An
            /// empty list leaves the palette with no items.
            /// </summary>
            public void SetListForPalette(int paletteID, List<PIPaletteItem> paletteItems)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    // `ExecuteCommand` runs at once, before `SubmitChanges`. The old rows are
                    // therefore already gone by the time the inserts are sent.
                    dataContext.ExecuteCommand("DELETE FROM [PIPaletteItem] WHERE [PaletteID] = " + paletteID.ToString());
                    // Setting `PaletteID` on every item before `InsertAllOnSubmit` means callers
                    // need not set it themselves.
                    foreach (var paletteItem in paletteItems)
                    {
                        paletteItem.PaletteID = paletteID;
                    }
                    dataContext.PIPaletteItems.InsertAllOnSubmit(paletteItems);
                    dataContext.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Access to palette rows. `Common` marks palettes that are shared rather than tied to one
        /// use.
        /// </summary>
        public class Palettes : TableOperations
        {
            public int Add(PIPalette pIPalette)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPalettes.InsertOnSubmit(pIPalette);
                    dataContext.SubmitChanges();
                    return pIPalette.PaletteID;
                }
            }

            public void Delete(int paletteID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPalettes.DeleteOnSubmit(dataContext.PIPalettes.First(c => c.PaletteID == paletteID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Writes only `Common` and `Name`. A palette's items are changed through
            /// `PalettesItems`, not here.
            /// </summary>
            public void Update(PIPalette pIPalette)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevPalette = dataContext.PIPalettes.SingleOrDefault(c => c.PaletteID == pIPalette.PaletteID);
                    if (prevPalette != null)
                    {
                        prevPalette.Common = pIPalette.Common;
                        prevPalette.Name = pIPalette.Name;
                        dataContext.SubmitChanges();
                    }
                }
            }

            public PIPalette GetPaletteByPaletteID(int paletteID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIPalettes.SingleOrDefault(c => c.PaletteID == paletteID);
                }
            }

            /// <summary>
            /// Returns the palettes whose `Common` flag equals 1. Any other value, including 0,
            /// excludes a palette. The query is deferred, with the connection held by `Wrap`.
            /// </summary>
            public IEnumerable<PIPalette> GetCommonPalettes()
            {
                var conn = ops.GetDBConnection();
                var dataContext = new NoTrackingDataContext(conn.Connection);
                return (from palette in dataContext.PIPalettes
                        where palette.Common == 1
                        select palette).Wrap(conn);
            }
        }

        /// <summary>
        /// Access to phase matrix rows, each linked to a reconstruct through `ReconstructID`. Rows
        /// are read with PetaPoco SQL.
        /// </summary>
        public class PhaseMatrices : TableOperations
        {
            public int Add(PIPhaseMatrix phaseMatrix)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPhaseMatrixes.InsertOnSubmit(phaseMatrix);
                    dataContext.SubmitChanges();
                    return phaseMatrix.PhaseMatrixID;
                }
            }

            public void Delete(int phaseMatrixID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPhaseMatrixes.DeleteOnSubmit(dataContext.PIPhaseMatrixes.First(c => c.PhaseMatrixID == phaseMatrixID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Copies the `CopyValues` fields from the passed object onto the stored row with the
            /// same ID. A missing row is ignored; `SingleOrDefault` throws on duplicate IDs.
            /// </summary>
            public void Update(PIPhaseMatrix phaseMatrix)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevPhaseMatrix = dataContext.PIPhaseMatrixes.SingleOrDefault(c => c.PhaseMatrixID == phaseMatrix.PhaseMatrixID);
                    if (prevPhaseMatrix != null)
                    {
                        CopyValues(prevPhaseMatrix, phaseMatrix);
                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Keeps the key of `phaseMatrix` but takes all copied values from `source`, which can
            /// include a different `ReconstructID`.
            /// </summary>
            public void UpdateFrom(PIPhaseMatrix phaseMatrix, PIPhaseMatrix source)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevPhaseMatrix = dataContext.PIPhaseMatrixes.SingleOrDefault(c => c.PhaseMatrixID == phaseMatrix.PhaseMatrixID);
                    if (prevPhaseMatrix != null)
                    {
                        CopyValues(prevPhaseMatrix, source);
                        dataContext.SubmitChanges();
                    }
                }
            }

            public PIPhaseMatrix GetPhaseMatrixByPhaseMatrixID(int phaseMatrixID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataBase = new PetaPoco.Database(conn.Connection);
                    return dataBase.FirstOrDefault<PIPhaseMatrix>("SELECT * FROM PIPhaseMatrix where PhaseMatrixID=@0", phaseMatrixID);
                }
            }

            /// <summary>
            /// Returns the first matching row, or null. No ordering is given, so if several phase
            /// matrices share a reconstruct, which one comes back is not fixed.
            /// </summary>
            public PIPhaseMatrix GetPhaseMatrixByReconstructID(int reconstructID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataBase = new PetaPoco.Database(conn.Connection);
                    return dataBase.FirstOrDefault<PIPhaseMatrix>("SELECT * FROM PIPhaseMatrix where ReconstructID=@0", reconstructID);
                }
            }

            /// <summary>
            /// Unlike the reconstruct copy, this one includes the foreign key `ReconstructID`, so
            /// an update can re-link a phase matrix to another reconstruct.
            /// </summary>
            void CopyValues(PIPhaseMatrix dest, PIPhaseMatrix source)
            {
                dest.CutX = source.CutX;
                dest.CutY = source.CutY;
                dest.FocalDistance = source.FocalDistance;
                dest.FocusHeight = source.FocusHeight;
                dest.FocusWidth = source.FocusWidth;
                dest.FocusX = source.FocusX;
                dest.FocusY = source.FocusY;
                dest.Height = source.Height;
                dest.Magnification = source.Magnification;
                dest.ReconstructID = source.ReconstructID;
                dest.Width = source.Width;
                dest.MicronsPerPixel = source.MicronsPerPixel;
            }
        }

        /// <summary>
        /// Access to reconstructed image rows. Each one hangs off a phase matrix and carries
        /// display bounds, a palette and offset/stretch values.
        /// </summary>
        public class ReconstructedImages : TableOperations
        {
            /// <summary>
            /// Overwrites `PhaseMatrixID` with the argument before inserting, tying the new image
            /// to that phase matrix.
            /// </summary>
            public int Add(int phaseMatrixID, PIReconstructedImage reconstructedImage)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    reconstructedImage.PhaseMatrixID = phaseMatrixID;
                    dataContext.PIReconstructedImages.InsertOnSubmit(reconstructedImage);
                    dataContext.SubmitChanges();
                    return reconstructedImage.ReconstructedImageID;
                }
            }
            /// <summary>
            /// Uses `Single`, so it throws if no row, or more than one row, has the ID.
            /// </summary>
            public void Delete(int reconstructedImageID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIReconstructedImages.DeleteOnSubmit(dataContext.PIReconstructedImages.Single(c => c.ReconstructedImageID == reconstructedImageID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// `Single` requires exactly one image for the phase matrix. It throws when there is
            /// none or when there are several, in which case nothing is deleted.
            /// </summary>
            public void DeleteByPhaseMatrixID(int phaseMatrixID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIReconstructedImages.DeleteOnSubmit(dataContext.PIReconstructedImages.Single(c => c.PhaseMatrixID == phaseMatrixID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Writes bounds, palette, phase-matrix link and offset/stretch values onto the stored
            /// row. An ID with no row is ignored.
            /// </summary>
            public void Update(PIReconstructedImage reconstructedImage)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevReconstructedImage = dataContext.PIReconstructedImages.FirstOrDefault(c => c.ReconstructedImageID == reconstructedImage.ReconstructedImageID);
                    if (prevReconstructedImage != null)
                    {
                        prevReconstructedImage.LowerBound = reconstructedImage.LowerBound;
                        prevReconstructedImage.UpperBound = reconstructedImage.UpperBound;
                        prevReconstructedImage.PaletteID = reconstructedImage.PaletteID;
                        prevReconstructedImage.PhaseMatrixID = reconstructedImage.PhaseMatrixID;
                        prevReconstructedImage.OffsetX = reconstructedImage.OffsetX;
                        prevReconstructedImage.OffsetY = reconstructedImage.OffsetY;
                        prevReconstructedImage.StretchX = reconstructedImage.StretchX;
                        prevReconstructedImage.StretchY = reconstructedImage.StretchY;
                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Returns null when the phase matrix has no image, or the first one found if it has
            /// several.
            /// </summary>
            public PIReconstructedImage GetReconstructedImageByPhaseMatrixID(int phaseMatrixID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataBase = new PetaPoco.Database(conn.Connection);
                    return dataBase.FirstOrDefault<PIReconstructedImage>("SELECT * FROM PIReconstructedImages where PhaseMatrixID=@0", phaseMatrixID);
                }
            }
        }

        /// <summary>
        /// Access to reconstruct rows, each linked to a hologram through `HologramID`, holding
        /// cutting and focus settings.
        /// </summary>
        public class Reconstructs : TableOperations
        {
            public int Add(PIReconstruct reconstruct)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIReconstructs.InsertOnSubmit(reconstruct);
                    dataContext.SubmitChanges();
                    return reconstruct.ReconstructID;
                }
            }

            public void Delete(int reconstructID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIReconstructs.DeleteOnSubmit(dataContext.PIReconstructs.First(c => c.ReconstructID == reconstructID));
                    dataContext.SubmitChanges();
                }
            }

            public void Update(PIReconstruct reconstruct)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevReconstruct = dataContext.PIReconstructs.FirstOrDefault(c => c.ReconstructID == reconstruct.ReconstructID);
                    if (prevReconstruct != null)
                    {
                        CopyValues(prevReconstruct, reconstruct);
                        dataContext.SubmitChanges();
                    }
                }
            }

            public void UpdateFrom(PIReconstruct reconstruct, PIReconstruct source)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevReconstruct = dataContext.PIReconstructs.FirstOrDefault(c => c.ReconstructID == reconstruct.ReconstructID);
                    if (prevReconstruct != null)
                    {
                        CopyValues(prevReconstruct, source);
                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Returns null when no reconstruct has the ID. `FirstOrDefault` tolerates duplicate
            /// IDs instead of throwing.
            /// </summary>
            public PIReconstruct GetReconstructByReconstructID(int reconstructID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIReconstructs.FirstOrDefault(r => r.ReconstructID == reconstructID);
                }
            }

            /// <summary>
            /// PetaPoco lookup with no `ORDER BY`, so "first" means whichever row the database
            /// returns first for that hologram.
            /// </summary>
            public PIReconstruct GetFirstReconstructByHologramID(int hologramID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataBase = new PetaPoco.Database(conn.Connection);
                    return dataBase.FirstOrDefault<PIReconstruct>("SELECT * FROM PIReconstructs where HologramID=@0", hologramID);
                }
            }

            /// <summary>
            /// Returns every reconstruct of the hologram as a deferred query, with the connection
            /// handed to `Wrap`.
            /// </summary>
            public IEnumerable<PIReconstruct> GetReconstructsByHologramID(int hologramID)
            {
                var conn = ops.GetDBConnection();
                var dataContext = new NoTrackingDataContext(conn.Connection);
                return (from c in dataContext.PIReconstructs
                        where c.HologramID == hologramID
                        select c).Wrap(conn);
            }

            /// <summary>
            /// Copies cutting, focus and magnification settings but not `HologramID`, so `Update`
            /// and `UpdateFrom` never move a reconstruct to another hologram.
            /// </summary>
            void CopyValues(PIReconstruct dest, PIReconstruct source)
            {
                dest.AutoCutting = source.AutoCutting;
                dest.AutoFocus = source.AutoFocus;
                dest.CutX = source.CutX;
                dest.CutY = source.CutY;
                dest.FocalDistance = source.FocalDistance;
                dest.Magnification = source.Magnification;
                dest.RelativeCutSize = source.RelativeCutSize;
            }
        }

        /// <summary>
        /// Access to segmentation rows, each linked to a phase matrix and holding threshold and
        /// smoothing parameters.
        /// </summary>
        public class Segmentations : TableOperations
        {
            public int Add(int phaseMatrixID, PISegmentation pISegmentation)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    pISegmentation.PhaseMatrixID = phaseMatrixID;
                    dataContext.PISegmentations.InsertOnSubmit(pISegmentation);
                    dataContext.SubmitChanges();
                    return pISegmentation.SegmentationID;
                }
            }

            public void Delete(int segmentationID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    // `Single` throws when the ID matches no row or several rows.
                    dataContext.PISegmentations.DeleteOnSubmit(dataContext.PISegmentations.Single(c => c.SegmentationID == segmentationID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// The looked-up variable holds the stored segmentation row. Revision, threshold
            /// settings, minimum object size, pre-smoothing and manual steps are copied onto it,
            /// while `PhaseMatrixID` is left unchanged.
            /// </summary>
            public void Update(PISegmentation pISegmentation)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevPhaseMatrix = dataContext.PISegmentations.FirstOrDefault(c => c.SegmentationID == pISegmentation.SegmentationID);
                    if (prevPhaseMatrix != null)
                    {
                        prevPhaseMatrix.Revision = pISegmentation.Revision;
                        prevPhaseMatrix.ThresholdMethod = pISegmentation.ThresholdMethod;
                        prevPhaseMatrix.ThresholdLevel = pISegmentation.ThresholdLevel;
                        prevPhaseMatrix.MinObjectSize = pISegmentation.MinObjectSize;
                        prevPhaseMatrix.PreSmooth = pISegmentation.PreSmooth;
                        prevPhaseMatrix.ManualSteps = pISegmentation.ManualSteps;
                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Returns the first segmentation for the phase matrix, or null if there is none.
            /// </summary>
            public PISegmentation GetSegmentationByPhaseMatrixID(int phaseMatrixID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataBase = new PetaPoco.Database(conn.Connection);
                    return dataBase.FirstOrDefault<PISegmentation>("SELECT * FROM PISegmentations where PhaseMatrixID=@0", phaseMatrixID);
                }
            }
        }

        /// <summary>
        /// Access to segmentation result rows. They are keyed in every method here by
        /// `SegmentationID`, so each segmentation is treated as having one result row.
        /// </summary>
        public class SegmentationResults : TableOperations
        {
            public int Add(int segmentationID, PISegmentationResult pISegmentationResult)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    pISegmentationResult.SegmentationID = segmentationID;
                    dataContext.PISegmentationResults.InsertOnSubmit(pISegmentationResult);
                    dataContext.SubmitChanges();
                    // Returns `SegmentationID`, which the line above set to the `segmentationID`
                    // argument. The caller gets back the same number it passed in.
                    return pISegmentationResult.SegmentationID;
                }
            }

            public void Delete(int segmentationID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    // Deletes the single result of the segmentation. `Single` throws if the
                    // segmentation has no result or more than one.
                    dataContext.PISegmentationResults.DeleteOnSubmit(dataContext.PISegmentationResults.Single(c => c.SegmentationID == segmentationID));
                    dataContext.SubmitChanges();
                }
            }

            public void Update(PISegmentationResult pISegmentationResult)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    // The lookup is by `SegmentationID`. Cell counts, edge cells, confluency and
                    // total phase shift are copied onto the first matching result.
                    var prevPhaseMatrix = dataContext.PISegmentationResults.FirstOrDefault(c => c.SegmentationID == pISegmentationResult.SegmentationID);
                    if (prevPhaseMatrix != null)
                    {
                        prevPhaseMatrix.NumberOfCells = pISegmentationResult.NumberOfCells;
                        prevPhaseMatrix.NbrOfEdgeCells = pISegmentationResult.NbrOfEdgeCells;
                        prevPhaseMatrix.Confluency = pISegmentationResult.Confluency;
                        prevPhaseMatrix.TotPhaseShift = pISegmentationResult.TotPhaseShift;
                        dataContext.SubmitChanges();
                    }
                }
            }

            public PISegmentationResult GetSegmentationResultBySegmentationID(int segmentationID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataBase = new PetaPoco.Database(conn.Connection);
                    return dataBase.FirstOrDefault<PISegmentationResult>("SELECT * FROM PISegmentationResults where SegmentationID=@0", segmentationID);
                }
            }
        }

        /// <summary>
        /// Access to phase contrast image rows, which frames reference through `PhContrastImageID`.
        /// </summary>
        public class PhContrastImages : TableOperations
        {
            public int Add(PIPhContrastImage phContrastImage)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPhContrastImages.InsertOnSubmit(phContrastImage);
                    dataContext.SubmitChanges();

                    return phContrastImage.PhContrastImageID;
                }
            }

            public void Delete(int phContrastImageID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPhContrastImages.DeleteOnSubmit(dataContext.PIPhContrastImages.First(c => c.PhContrastImageID == phContrastImageID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Copies date, offset/stretch, filter and lens onto the stored row. The ID assignment
            /// writes back the same value the row was found by.
            /// </summary>
            public void Update(PIPhContrastImage phContrastImage)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevImage = dataContext.PIPhContrastImages.SingleOrDefault(c => c.PhContrastImageID == phContrastImage.PhContrastImageID);
                    if (prevImage != null)
                    {
                        prevImage.PhContrastImageID = phContrastImage.PhContrastImageID;
                        prevImage.CreateDateTime = phContrastImage.CreateDateTime;
                        prevImage.OffsetX = phContrastImage.OffsetX;
                        prevImage.OffsetY = phContrastImage.OffsetY;
                        prevImage.StretchX = phContrastImage.StretchX;
                        prevImage.StretchY = phContrastImage.StretchY;
                        prevImage.FilterType = phContrastImage.FilterType;
                        prevImage.Lens = phContrastImage.Lens;
                        dataContext.SubmitChanges();
                    }
                }
            }

            public PIPhContrastImage GetPhContrastImageByPhContrastImageID(int phContrastImageID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIPhContrastImages.FirstOrDefault(c => c.PhContrastImageID == phContrastImageID);
                }
            }

            /// <summary>
            /// Finds the image through the frame that references it rather than by the image's own
            /// ID. It returns null when the frame does not exist or has no matching image.
            /// </summary>
            public PIPhContrastImage GetPhContrastImageByFrameID(int frameID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);

                    // The join runs in the database: `PIPhContrastImages` is matched to `PIFrames`
                    // on `PhContrastImageID` and filtered to the one frame.
                    return (from image in dataContext.PIPhContrastImages
                            join frame in dataContext.PIFrames on image.PhContrastImageID equals frame.PhContrastImageID
                            where frame.FrameID == frameID
                            select image).FirstOrDefault();

                }
            }
        }

        /// <summary>
        /// Access to fluorescence image rows. Besides channel and exposure data, they store a 2×2
        /// alignment matrix with an X/Y offset.
        /// </summary>
        public class FLSImages : TableOperations
        {
            public int Add(PIFlsImage image)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIFlsImages.InsertOnSubmit(image);
                    dataContext.SubmitChanges();
                    return image.FlsImageID;
                }
            }

            public void Delete(int flsImageID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIFlsImages.DeleteOnSubmit(dataContext.PIFlsImages.First(c => c.FlsImageID == flsImageID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Copies the acquisition settings and all six alignment values. `SingleOrDefault`
            /// returns null for a missing ID, which is ignored, and throws on duplicates.
            /// </summary>
            public void Update(PIFlsImage flsImage)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevImage = dataContext.PIFlsImages.SingleOrDefault(c => c.FlsImageID == flsImage.FlsImageID);
                    if (prevImage != null)
                    {
                        prevImage.Channel = flsImage.Channel;
                        prevImage.ExcitationWavelength = flsImage.ExcitationWavelength;
                        prevImage.ExposureTime = flsImage.ExposureTime;
                        prevImage.GainFactor = flsImage.GainFactor;
                        prevImage.AlignM11 = flsImage.AlignM11;
                        prevImage.AlignM12 = flsImage.AlignM12;
                        prevImage.AlignM21 = flsImage.AlignM21;
                        prevImage.AlignM22 = flsImage.AlignM22;
                        prevImage.AlignOffsetX = flsImage.AlignOffsetX;
                        prevImage.AlignOffsetY = flsImage.AlignOffsetY;
                        dataContext.SubmitChanges();
                    }
                }
            }

            public PIFlsImage GetFlsImageByID(int flsImageID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIFlsImages.FirstOrDefault(c => c.FlsImageID == flsImageID);
                }
            }
        }

        /// <summary>
        /// Access to frame rows, the entries of a group that point at a hologram, a phase contrast
        /// image and up to two fluorescence channels. Includes counts and lookups by group, GUID
        /// and take.
        /// </summary>
        public class Frames : TableOperations
        {
            public int Add(PIFrame frame)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIFrames.InsertOnSubmit(frame);
                    dataContext.SubmitChanges();
                    return frame.FrameID;
                }
            }

            public void Delete(int frameID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIFrames.DeleteOnSubmit(dataContext.PIFrames.First(c => c.FrameID == frameID));
                    dataContext.SubmitChanges();
                }
            }
            /// <summary>
            /// Copies every listed frame column, links and metadata alike, onto the stored row.
            /// `GroupID` is not in the list, so an update never moves a frame between groups.
            /// </summary>
            public void Update(PIFrame frame)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var preFrame = dataContext.PIFrames.FirstOrDefault(c => c.FrameID == frame.FrameID);
                    if (preFrame != null)
                    {                        
                        preFrame.CreateDateTime = frame.CreateDateTime;
                        preFrame.HologramID = frame.HologramID;
                        preFrame.PhContrastImageID = frame.PhContrastImageID;
                        preFrame.FlsChannelAID = frame.FlsChannelAID;
                        preFrame.FlsChannelBID = frame.FlsChannelBID;
                        preFrame.Description = frame.Description;
                        preFrame.FrameNumber = frame.FrameNumber;
                        preFrame.Status = frame.Status;
                        preFrame.Collection = frame.Collection;
                        preFrame.Type = frame.Type;
                        preFrame.Take = frame.Take;
                        preFrame.GUID = frame.GUID;
                        preFrame.VesselName = frame.VesselName;
                        preFrame.WellID = frame.WellID;
                        preFrame.Product = frame.Product;
                        preFrame.Software = frame.Software;
                        preFrame.Serial = frame.Serial;
                        preFrame.StageSerial = frame.StageSerial;
                        preFrame.PosX = frame.PosX;
                        preFrame.PosY = frame.PosY;
                        preFrame.PosZ = frame.PosZ;
                        preFrame.WellPositionIndex = frame.WellPositionIndex;
                        preFrame.ChangeTime = frame.ChangeTime;
                        preFrame.QualityValue = frame.QualityValue;
                        preFrame.ObjectSizeValue = frame.ObjectSizeValue;
                        dataContext.SubmitChanges();
                    }
                }
            }
            /// <summary>
            /// Returns only the `FrameID` column for the group, read lazily through PetaPoco, with
            /// the connection kept alive by `Wrap`.
            /// </summary>
            public IEnumerable<int> GetFrameIDsByGroupID(int groupID)
            {
                var conn = ops.GetDBConnection();
                var dataBase = new PetaPoco.Database(conn.Connection);
                return dataBase.Query<int>("SELECT FrameID FROM PIFrames where GroupID=@0", groupID).Wrap(conn);
            }
            public IEnumerable<PIFrame> GetFramesByGroupID(int groupID)
            {
                var conn = ops.GetDBConnection();
                var dataBase = new PetaPoco.Database(conn.Connection);
                return dataBase.Query<PIFrame>("SELECT * FROM PIFrames where GroupID=@0", groupID).Wrap(conn);
            }
            public int GetNumberOfFramesByGroupID(int groupID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIFrames.Count(c => c.GroupID == groupID);
                }
            }
            /// <summary>
            /// Returns the largest `FrameNumber` in the group, or 0 for an empty group. For
            /// example, frames numbered 3 and 7 give 7, and a group with no frames gives 0.
            /// </summary>
            public int GetHighestFrameNumberInGroup(int groupID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    // Casting to `int?` lets `Max` over zero rows yield null instead of throwing,
                    // and `?? 0` turns that null into 0.
                    return dataContext.PIFrames
                        .Where(frame => frame.GroupID == groupID)
                        .Select(frame => (int?)frame.FrameNumber)
                        .Max() ?? 0;
                }
            }
            /// <summary>
            /// `groupIDs.Contains` becomes an SQL `IN` list, so the count is done by the database.
            /// An empty list gives 0.
            /// </summary>
            public int GetNumberOfFramesInGroups(IEnumerable<int> groupIDs)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIFrames.Count(f => groupIDs.Contains(f.GroupID));
                }
            }
            /// <summary>
            /// Returns null when no frame has the ID. `SingleOrDefault` throws if the ID is
            /// duplicated.
            /// </summary>
            public PIFrame GetFrameByFrameID(int frameID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIFrames.SingleOrDefault(c => c.FrameID == frameID);
                }
            }
            /// <summary>
            /// Looks the frame up by its `GUID` column through a PetaPoco parameter. It returns
            /// null when there is no match, or the first row when several share the GUID.
            /// </summary>
            public PIFrame GetFrameByGUID(Guid guid)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataBase = new PetaPoco.Database(conn.Connection);
                    return dataBase.FirstOrDefault<PIFrame>("SELECT * FROM PIFrames WHERE GUID=@0", guid);
                }
            }
            public int GetNumberOfFrames()
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIFrames.Count();
                }
            }
            /// <summary>
            /// Streams every frame in the table. The connection stays open through `Wrap` until the
            /// caller's enumeration finishes.
            /// </summary>
            public IEnumerable<PIFrame> GetFrames()
            {
                var conn = ops.GetDBConnection();
                var db = new PetaPoco.Database(conn.Connection);
                return db.Query<PIFrame>("SELECT * FROM PIFrames").Wrap(conn);
            }
            /// <summary>
            /// Iterator method: nothing is queried until enumeration. It then reads every frame and
            /// keeps those whose ID is in `frameIDs`, checking membership in memory once per frame.
            /// The output order follows the table.
            /// </summary>
            public IEnumerable<PIFrame> GetFrames(IEnumerable<int> frameIDs)
            {
                IEnumerable<PIFrame> frames = GetFrames();
                foreach (PIFrame frame in frames)
                {
                    if (frameIDs.Contains(frame.FrameID)) yield return frame;
                }
            } 
            /// <summary>
            /// Returns all frames whose `Take` column equals the given GUID, read lazily through
            /// PetaPoco.
            /// </summary>
            public IEnumerable<PIFrame> GetFramesByTake(Guid take)
            {
                var conn = ops.GetDBConnection();
                var db = new PetaPoco.Database(conn.Connection);
                return db.Query<PIFrame>("SELECT * FROM PIFrames WHERE Take=@0", take).Wrap(conn);
            }
        }

        /// <summary>
        /// Access to project rows, the top level that groups point to through `ProjectID`.
        /// </summary>
        public class Projects : TableOperations
        {
            public int Add(PIProject project)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIProjects.InsertOnSubmit(project);
                    dataContext.SubmitChanges();

                    return project.ProjectID;
                }
            }

            public void Delete(int projectID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIProjects.DeleteOnSubmit(dataContext.PIProjects.First(c => c.ProjectID == projectID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Writes `Name`, `CreateDateTime` and `Experiment`. A project ID with no row is
            /// ignored.
            /// </summary>
            public void Update(PIProject project)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevProject = dataContext.PIProjects.FirstOrDefault(c => c.ProjectID == project.ProjectID);
                    if (prevProject != null)
                    {
                        prevProject.Name = project.Name;
                        prevProject.CreateDateTime = project.CreateDateTime;
                        prevProject.Experiment = project.Experiment;
                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Returns every project as a deferred query, with the connection passed to `Wrap`
            /// instead of being disposed here.
            /// </summary>
            public IEnumerable<PIProject> GetProjects()
            {
                var conn = ops.GetDBConnection();
                var dataContext = new NoTrackingDataContext(conn.Connection);
                return (from p in dataContext.PIProjects
                        select p).Wrap(conn);
            }

            /// <summary>
            /// Selects only `ProjectID`, so callers that need just keys avoid loading whole rows.
            /// </summary>
            public IEnumerable<int> GetProjectIDs()
            {
                var conn = ops.GetDBConnection();
                var dataContext = new NoTrackingDataContext(conn.Connection);
                return (from p in dataContext.PIProjects
                        select p.ProjectID).Wrap(conn);
            }

            public PIProject GetProjectByProjectID(int projectID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIProjects.FirstOrDefault(c => c.ProjectID == projectID);
                }
            }

            public int GetNumberOfProjects()
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIProjects.Count();
                }
            }
        }

        /// <summary>
        /// Access to the link table between panoramas and holograms. One row maps one hologram into
        /// one panorama.
        /// </summary>
        public class PanoramaHolograms : TableOperations
        {
            public void Add(PIPanoramaHologram panoramaHologram)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPanoramaHolograms.InsertOnSubmit(panoramaHologram);
                    dataContext.SubmitChanges();
                }
            }
            /// <summary>
            /// Inserts all links with one `SubmitChanges`. An empty sequence inserts nothing.
            /// </summary>
            public void Add(IEnumerable<PIPanoramaHologram> panoramaHolograms)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPanoramaHolograms.InsertAllOnSubmit(panoramaHolograms);
                    dataContext.SubmitChanges();
                }
            }
            /// <summary>
            /// Unlike most `Delete` methods here, this one does not throw for an unknown ID,
            /// because it deletes every row the `Where` matches, which may be none.
            /// </summary>
            public void Delete(int panoramaHologramID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPanoramaHolograms.DeleteAllOnSubmit(dataContext.PIPanoramaHolograms.Where(p => p.PanoramaHologramID == panoramaHologramID));
                    dataContext.SubmitChanges();
                }
            }
            /// <summary>
            /// Rewrites both ends of the link, so one update can re-point a row to another panorama
            /// and hologram.
            /// </summary>
            public void Update(PIPanoramaHologram panoramaHologram)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevPanoramaHologram = dataContext.PIPanoramaHolograms.FirstOrDefault(p => p.PanoramaHologramID == panoramaHologram.PanoramaHologramID);
                    if (prevPanoramaHologram != null)
                    {
                        prevPanoramaHologram.PanoramaID = panoramaHologram.PanoramaID;
                        prevPanoramaHologram.HologramID = panoramaHologram.HologramID;
                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Joins holograms to the link table in the database and returns the holograms of one
            /// panorama, lazily, with the connection held by `Wrap`.
            /// </summary>
            public IEnumerable<PIHologram> GetHologramsByPanoramaID(int panoramaID)
            {
                var conn = ops.GetDBConnection();
                var dataContext = new NoTrackingDataContext(conn.Connection);
                return (from hologram in dataContext.PIHolograms
                        join map in dataContext.PIPanoramaHolograms on hologram.HologramID equals map.HologramID
                        where map.PanoramaID == panoramaID
                        select hologram).Wrap(conn);
            }
            /// <summary>
            /// Returns the hologram ID of the first link found for the panorama, or 0 when it has
            /// none, since `FirstOrDefault` on an `int` yields 0. No ordering is given.
            /// </summary>
            public int GetFirstHologramIDForPanoramaID(int panoramaID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return (from map in dataContext.PIPanoramaHolograms
                            where map.PanoramaID == panoramaID
                            select map.HologramID).FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Access to panorama rows. Each one stores a `FrameID`, a type and a position.
        /// </summary>
        public class Panoramas : TableOperations
        {
            public int Add(PIPanorama panorama)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPanoramas.InsertOnSubmit(panorama);
                    dataContext.SubmitChanges();
                    return panorama.PanoramaID;
                }
            }

            public void Delete(int panoramaID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    dataContext.PIPanoramas.DeleteOnSubmit(dataContext.PIPanoramas.First(p => p.PanoramaID == panoramaID));
                    dataContext.SubmitChanges();
                }
            }

            /// <summary>
            /// Copies frame link, type and position onto the stored row. A panorama ID with no row
            /// is ignored.
            /// </summary>
            public void Update(PIPanorama panorama)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new DataClassesDataContext(conn.Connection);
                    var prevPanorama = dataContext.PIPanoramas.FirstOrDefault(p => p.PanoramaID == panorama.PanoramaID);
                    if (prevPanorama != null)
                    {
                        prevPanorama.FrameID = panorama.FrameID;
                        prevPanorama.Type = panorama.Type;
                        prevPanorama.PosX = panorama.PosX;
                        prevPanorama.PosY = panorama.PosY;
                        dataContext.SubmitChanges();
                    }
                }
            }

            public PIPanorama GetPanoramaByPanoramaID(int panoramaID)
            {
                using (var conn = ops.GetDBConnection())
                {
                    var dataContext = new NoTrackingDataContext(conn.Connection);
                    return dataContext.PIPanoramas.FirstOrDefault(p => p.PanoramaID == panoramaID);
                }
            }

            /// <summary>
            /// Returns every panorama tied to the frame as a deferred query. The connection is
            /// passed to `Wrap` rather than disposed in this method.
            /// </summary>
            public IEnumerable<PIPanorama> GetPanoramasByFrameID(int frameID)
            {
                var conn = ops.GetDBConnection();
                var dataContext = new NoTrackingDataContext(conn.Connection);
                return (from panorama in dataContext.PIPanoramas
                        where panorama.FrameID == frameID
                        select panorama).Wrap(conn);
            }
        }
    }
}
