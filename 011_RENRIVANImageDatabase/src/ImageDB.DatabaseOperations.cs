namespace RENRIVAN.ImageDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Data.SqlServerCe;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using RENRIVAN.Common;
    using RENRIVAN.ImageDatabase.Helper;
    using RENRIVAN.ImageDatabase.Utility;

    public partial class ImageDB
    {
        /// <summary>
        /// Creates a new, empty database in the root folder.
        /// </summary>
        public CreateOperation CreateCreateOperation(ImageDBType type)
        {
            return new CreateOperation(this, type);
        }

        /// <summary>
        /// Deletes the database, which must be offline, from its drive.
        /// </summary>
        public DeleteOperation CreateDeleteOperation()
        {
            return new DeleteOperation(this);
        }

        /// <summary>
        /// Moves the database to another root folder.
        /// </summary>
        public MoveOperation CreateMoveOperation(string newRootPath)
        {
            return new MoveOperation(this, newRootPath);
        }

        /// <summary>
        /// Checks a destination for exporting the database's content. The export itself copies
        /// experiments into a new database there; the IDs name the content and may be null.
        /// </summary>
        public ExportOperation CreateExportOperation(string destination, List<int> projectIDs, List<int> groupIDs, List<int> frameIDs)
        {
            return new ExportOperation(this, destination);
        }

        public class CreateOperation
        {
            /// <summary>
            /// Whether a database already in the root folder is deleted first; otherwise Perform
            /// fails with an IOException.
            /// </summary>
            public bool OverwriteDestinationOK { get; set; }

            private readonly ImageDB mDatabase;
            private readonly ImageDBType mType;

            internal CreateOperation(ImageDB database, ImageDBType type)
            {
                mDatabase = database;
                mType = type;
            }

            /// <summary>
            /// Writes imagedb.xml, named after the root folder, and creates the database file with
            /// the tables of the data context.
            /// </summary>
            public void Perform(CancellationToken cancel, IProgress<ProgressToken> progress)
            {
                var pg = new ProgressGenerator(progress);
                string root = mDatabase.RootPath;
                string name = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                var existing = ExistingRootEntries(root);
                if (existing.Count > 0)
                {
                    if (!OverwriteDestinationOK)
                    {
                        throw new IOException("An image database already exists at " + root);
                    }
                    if (IsLocalDb)
                    {
                        var localDb = new LocalDbUtils();
                        localDb.DeleteLocalDb(root, name);
                        localDb.CheckAndDeleteAnalysisCasheFor(root);
                    }
                    FileUtils.DeleteFilesAndFolders(root, existing, true, cancel, pg.ObserveTo(30).NewIntProgress());
                }
                cancel.ThrowIfCancellationRequested();

                mDatabase.IsBusy = true;
                try
                {
                    foreach (var folder in new[] { DatabaseFolderName, ImagesFolderName, ExperimentsFolderName })
                    {
                        Directory.CreateDirectory(Path.Combine(root, folder));
                    }
                    new XDocument(new XElement("ImageDB",
                        new XElement("ImageDatabase",
                            new XAttribute("Name", name),
                            new XAttribute("GUID", Guid.NewGuid()),
                            new XAttribute("CreateTime", DateTime.Now),
                            new XAttribute("Type", mType)),
                        new XElement("Experiments"))).Save(mDatabase.XmlPath);
                    mDatabase.LoadInfo();
                    pg.Report(50);

                    string file = mDatabase.DatabaseFilePath;
                    if (IsLocalDb)
                    {
                        var connectionString = new SqlConnectionStringBuilder(LocalDbConnectionBuilder.GetTheNewCreatedLocalDbConnectionString(file)) { InitialCatalog = name };
                        using (var dataContext = new DataClassesDataContext(connectionString.ConnectionString))
                        {
                            dataContext.CreateDatabase();
                        }
                    }
                    else
                    {
                        using (var connection = new SqlCeConnection(new SqlCeConnectionManager(file).GetConnectionString()))
                        using (var dataContext = new DataClassesDataContext(connection))
                        {
                            dataContext.CreateDatabase();
                        }
                    }
                    pg.Report(100);
                }
                finally
                {
                    mDatabase.IsBusy = false;
                }
            }
        }

        public class DeleteOperation
        {
            private readonly ImageDB mDatabase;

            internal DeleteOperation(ImageDB database)
            {
                mDatabase = database;
            }

            /// <summary>
            /// On LocalDB the attached databases and the whole root folder go; otherwise the
            /// database's entries of the root folder, and the folder if that leaves it empty.
            /// Deleted is raised when done.
            /// </summary>
            public void Perform(CancellationToken cancel, IProgress<ProgressToken> progress)
            {
                string root = mDatabase.RootPath;
                mDatabase.IsBusy = true;
                try
                {
                    if (IsLocalDb)
                    {
                        LocalDbDatabaseDeleteHelper.SafelyDeleteDatabaseAndAnalysesAt(root);
                    }
                    else
                    {
                        FileUtils.DeleteFilesAndFolders(root, ExistingRootEntries(root), false, cancel, new ProgressGenerator(progress).ObserveTo(100).NewIntProgress());
                        if (FileUtils.IsDirectoryEmpty(root))
                        {
                            Directory.Delete(root);
                        }
                    }
                }
                finally
                {
                    mDatabase.IsBusy = false;
                }
                mDatabase.Deleted?.Invoke(mDatabase);
            }
        }

        public class MoveOperation
        {
            public enum DestinationError
            {
                None,
                SameAsCurrent,
                ChildOfCurrent,
                NotFileLocation,
                NotEmpty,
                DriveNotAccessible
            }

            /// <summary>
            /// True once the files are at the destination.
            /// </summary>
            public bool Success { get; private set; }

            private readonly ImageDB mDatabase;
            private readonly string mDestination;

            internal MoveOperation(ImageDB database, string destination)
            {
                mDatabase = database;
                mDestination = destination;
            }

            /// <summary>
            /// The destination must be an empty or new folder on an accessible drive, outside the
            /// current root folder.
            /// </summary>
            public DestinationError CheckDestination()
            {
                if (string.IsNullOrEmpty(mDestination) || !Path.IsPathRooted(mDestination) || File.Exists(mDestination))
                {
                    return DestinationError.NotFileLocation;
                }
                if (SamePath(mDatabase.RootPath, mDestination))
                {
                    return DestinationError.SameAsCurrent;
                }
                if (FileUtils.IsDirectoryChildOf(mDatabase.RootPath, mDestination))
                {
                    return DestinationError.ChildOfCurrent;
                }
                if (!FileUtils.DriveAccessible(mDestination))
                {
                    return DestinationError.DriveNotAccessible;
                }
                if (Directory.Exists(mDestination) && !FileUtils.IsDirectoryEmpty(mDestination))
                {
                    return DestinationError.NotEmpty;
                }
                return DestinationError.None;
            }

            /// <summary>
            /// A move on the same volume needs no space.
            /// </summary>
            public bool CheckSpaceAvailable(int sizeMB)
            {
                return FileUtils.AreDirectoriesOnSameVolume(mDatabase.RootPath, mDestination) || FileUtils.GetVolumeFreeMB(mDestination) >= sizeMB;
            }

            /// <summary>
            /// The database is offline during the move and comes back at the destination, or,
            /// after a failure, where it was, when handles are held.
            /// </summary>
            public void Perform(CancellationToken cancel, IProgress<ProgressToken> progress)
            {
                var pg = new ProgressGenerator(progress);
                string root = mDatabase.RootPath;
                var entries = ExistingRootEntries(root);
                lock (mDatabase.mLock)
                {
                    mDatabase.IsBusy = true;
                    mDatabase.GoOffline();
                }
                try
                {
                    if (IsLocalDb)
                    {
                        // The attached files are copied by the helpers, which detach them first;
                        // the main database is attached again at the destination.
                        var copied = new List<string> { DatabaseFolderName, ExperimentsFolderName };
                        if (!LocalDbMaintenanceHelper.DoCopyDatabase(mDatabase.Name, root, mDestination) ||
                            !AdsDatabaseMoveHelper.CopyAdsDatabase(Path.Combine(root, ExperimentsFolderName), Path.Combine(mDestination, ExperimentsFolderName)))
                        {
                            throw new IOException("The database files could not be moved to " + mDestination);
                        }
                        Transfer(root, entries.Except(copied).ToList(), cancel, pg.ObserveTo(90));
                        FileUtils.DeleteFilesAndFolders(root, entries.Intersect(copied).ToList(), false, CancellationToken.None, pg.ObserveTo(100).NewIntProgress());
                    }
                    else
                    {
                        Transfer(root, entries, cancel, pg.ObserveTo(100));
                    }
                    Success = true;
                }
                finally
                {
                    lock (mDatabase.mLock)
                    {
                        mDatabase.IsBusy = false;
                        if (Success)
                        {
                            mDatabase.NewRootPath(mDestination);
                        }
                        else if (mDatabase.mHandles.Count > 0)
                        {
                            mDatabase.GoOnline();
                        }
                    }
                }
            }

            /// <summary>
            /// Moves the entries within a volume; across volumes they are copied, then deleted.
            /// </summary>
            private void Transfer(string root, List<string> entries, CancellationToken cancel, ProgressGenerator pg)
            {
                if (FileUtils.AreDirectoriesOnSameVolume(root, mDestination))
                {
                    FileUtils.MoveFilesAndFolders(root, mDestination, entries, true, cancel, pg.NewIntProgress());
                }
                else
                {
                    FileUtils.CopyFilesAndFolders(root, mDestination, entries, cancel, pg.NewTokenProgress());
                    FileUtils.DeleteFilesAndFolders(root, entries, false, CancellationToken.None, null);
                }
            }
        }

        public class ExportOperation
        {
            public enum DestinationError
            {
                None,
                SameAsSource,
                CannotExportToSubdirectory,
                CannotExportToParentDirectory,
                InvalidDestination,
                NotEmpty
            }

            private readonly ImageDB mDatabase;
            private readonly string mDestination;

            internal ExportOperation(ImageDB database, string destination)
            {
                mDatabase = database;
                mDestination = destination;
            }

            /// <summary>
            /// The destination must be a folder path apart from the source's root folder; a folder
            /// that is not empty is reported, as its database would be overwritten.
            /// </summary>
            public DestinationError CheckDestination()
            {
                if (string.IsNullOrEmpty(mDestination) || !Path.IsPathRooted(mDestination) || File.Exists(mDestination))
                {
                    return DestinationError.InvalidDestination;
                }
                if (SamePath(mDatabase.RootPath, mDestination))
                {
                    return DestinationError.SameAsSource;
                }
                if (FileUtils.IsDirectoryChildOf(mDatabase.RootPath, mDestination))
                {
                    return DestinationError.CannotExportToSubdirectory;
                }
                if (FileUtils.IsDirectoryChildOf(mDestination, mDatabase.RootPath))
                {
                    return DestinationError.CannotExportToParentDirectory;
                }
                if (Directory.Exists(mDestination) && !FileUtils.IsDirectoryEmpty(mDestination))
                {
                    return DestinationError.NotEmpty;
                }
                return DestinationError.None;
            }
        }

        /// <summary>
        /// The entries of ListRootFilesAndFolders present in the root folder.
        /// </summary>
        private static List<string> ExistingRootEntries(string root)
        {
            return ListRootFilesAndFolders().Where(n => File.Exists(Path.Combine(root, n)) || Directory.Exists(Path.Combine(root, n))).ToList();
        }

        private static bool SamePath(string path1, string path2)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            return string.Equals(Path.GetFullPath(path1).TrimEnd(separators), Path.GetFullPath(path2).TrimEnd(separators), StringComparison.OrdinalIgnoreCase);
        }
    }
}
