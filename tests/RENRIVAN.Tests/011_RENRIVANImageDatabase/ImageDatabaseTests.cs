/*
 * Lays out image database folders by hand in a temporary directory for each test and drives the
 * database class over them. The tests cover reading the root XML, opening without a database,
 * listing and deleting image object files, experiments and analysis storage, move and export
 * destination checks, moving and deleting, and LocalDB names and connection strings. The selected
 * database edition is a static global. The constructor sets it to the compact edition for each
 * test, and the tests that switch it rely on that reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RENRIVAN.Common;
using RENRIVAN.ImageDatabase;
using RENRIVAN.ImageDatabase.Helper;
using Xunit;

namespace RENRIVAN.Tests.ImageDatabase
{
    /// <summary>
    /// The file side of 011: database folders, image object files, experiments and analyses,
    /// moving and deleting, names and connection strings. The SQL Server Compact stand-in has no
    /// engine and LocalDB is not here, so nothing below reaches the tables.
    /// </summary>
    public class ImageDatabaseTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a new folder, so tests never see each other's files, and Dispose
        /// removes it with everything in it.
        /// </summary>
        private readonly string mTemp = Path.Combine(Path.GetTempPath(), "imagedb-" + Guid.NewGuid().ToString("N"));

        public ImageDatabaseTests()
        {
            // This is static state: tests that switch to LocalDb leave it set, so each new
            // instance sets it back.
            GlobalSetting.SelectedDatabase = DatabaseEdition.SqlCe;
            Directory.CreateDirectory(mTemp);
        }

        public void Dispose()
        {
            Directory.Delete(mTemp, true);
        }

        /// <summary>
        /// A database folder as the create operation lays it out, with a placeholder database file.
        /// </summary>
        private string MakeDatabase(string name, Guid guid)
        {
            string root = Path.Combine(mTemp, name);
            Directory.CreateDirectory(Path.Combine(root, ImageDB.DatabaseFolderName));
            Directory.CreateDirectory(Path.Combine(root, ImageDB.ImagesFolderName));
            Directory.CreateDirectory(Path.Combine(root, ImageDB.ExperimentsFolderName));
            File.WriteAllBytes(Path.Combine(root, ImageDB.DatabaseFolderName, ImageDB.DatabaseFileName), new byte[16]);
            // The XML carries the name, GUID, creation time and type for DatabaseAt and the
            // ImageDB constructor to read, and Experiments starts empty.
            File.WriteAllText(Path.Combine(root, ImageDB.XmlFileName),
                "<ImageDB><ImageDatabase Name=\"" + name + "\" GUID=\"" + guid + "\" CreateTime=\"2020-05-04T03:02:01\" Type=\"Standard\" /><Experiments /></ImageDB>");
            return root;
        }

        [Fact]
        public void DatabaseAt_ReadsTheFolderAndGivesEmptyWhereThereIsNone()
        {
            var guid = Guid.NewGuid();
            string root = MakeDatabase("Cells", guid);

            Assert.Equal(guid, ImageDB.DatabaseAt(root));
            // mTemp holds the database folder but no XML of its own, so no GUID is found there.
            Assert.Equal(Guid.Empty, ImageDB.DatabaseAt(mTemp));
            var db = new ImageDB(root);
            Assert.Equal("Cells", db.Name);
            Assert.Equal(new DateTime(2020, 5, 4, 3, 2, 1), db.CreateTime);

            // Truncated XML cannot be parsed, and DatabaseAt answers Guid.Empty instead of
            // throwing.
            File.WriteAllText(Path.Combine(root, ImageDB.XmlFileName), "<ImageDB>");
            Assert.Equal(Guid.Empty, ImageDB.DatabaseAt(root));
        }

        [Fact]
        public void Open_WithoutRootOrDatabase_GivesNoHandleOrStaysOffline()
        {
            // With no root path, Open gives -1 rather than a handle.
            Assert.Equal(-1, new ImageDB(string.Empty).Open(true));

            var db = new ImageDB(mTemp);
            // A folder without database files still yields a handle, but the database stays
            // offline.
            int handle = db.Open(true);
            Assert.True(handle >= 0);
            Assert.False(db.IsOnline);
            // Close(-1), the result of a failed Open, must not throw.
            db.Close(-1);
            db.Close(handle);
        }

        [Fact]
        public void ImageObjectFiles_AreListedInPartOrderAndDeletedByID()
        {
            var db = new ImageDB(MakeDatabase("Files", Guid.NewGuid()));
            string panoramas = Path.Combine(db.RootPath, ImageDB.ImagesFolderName, "Panoramas");
            string holograms = Path.Combine(db.RootPath, ImageDB.ImagesFolderName, "Holograms");
            Directory.CreateDirectory(panoramas);
            Directory.CreateDirectory(holograms);
            // 70.0.raw belongs to object 70 and 7.xml is no image part, so neither is listed for
            // id 7.
            foreach (var name in new[] { "7.10.raw", "7.overview.png", "7.2.raw", "7.0.raw", "7.xml", "70.0.raw" })
                File.WriteAllBytes(Path.Combine(panoramas, name), new byte[1]);
            foreach (var name in new[] { "5.png", "50.png" })
                File.WriteAllBytes(Path.Combine(holograms, name), new byte[1]);

            // Parts sort by number (0, 2, 10), not as text, which would put 7.10 before 7.2; the
            // unnumbered overview file comes last.
            Assert.Equal(new[] { "7.0.raw", "7.2.raw", "7.10.raw", "7.overview.png" },
                db.GetImageObjectFilePaths(ImageDB.ImageObjectClass.Panorama, 7).Select(Path.GetFileName));
            // The third argument indexes the sorted parts: 1 gives the second part, 7.2.raw, not a
            // file named 7.1, and 9 is past the end and gives nothing.
            Assert.Equal(new[] { "7.2.raw" }, db.GetImageObjectFilePaths(ImageDB.ImageObjectClass.Panorama, 7, 1).Select(Path.GetFileName));
            Assert.Empty(db.GetImageObjectFilePaths(ImageDB.ImageObjectClass.Panorama, 7, 9));
            // The other names of a kind reach the same files.
            Assert.Equal(db.GetImageObjectFilePaths(ImageDB.ImageObjectClass.Hologram, 5), db.GetImageObjectFilePaths(ImageDB.ImageObjectClass.HOLOGRAM, 5));
            // No Matrix files exist, so the list is empty rather than an error.
            Assert.Empty(db.GetImageObjectFilePaths(ImageDB.ImageObjectClass.Matrix, 5));

            db.DeleteImageObject(ImageDB.ImageObjectClass.Panorama, 7);
            // Deleting object 7 also removes 7.xml, which the listing left out. 70.0.raw, which
            // shares only the leading digit, stays.
            Assert.Equal(new[] { "70.0.raw" }, Directory.GetFiles(panoramas).Select(Path.GetFileName));
        }

        [Fact]
        public void Experiments_AreRegisteredOnceAndTheirAnalysesListedAndDeleted()
        {
            var db = new ImageDB(MakeDatabase("Experiments", Guid.NewGuid()));
            Guid experiment = Guid.NewGuid(), analysis = Guid.NewGuid();

            db.RegisterExperiment(experiment);
            // Registering the same GUID twice stores it once, and unregistering an unknown GUID
            // changes nothing, so the count is 2.
            db.RegisterExperiment(experiment);
            db.RegisterExperiment(Guid.NewGuid());
            db.UnregisterExperiment(Guid.NewGuid());
            Assert.Equal(2, db.GetStats().NbrOfExperiments);
            db.UnregisterExperiment(experiment);
            // A new ImageDB reads the registrations from disk, which shows that the removal was
            // saved and not only held in memory.
            Assert.DoesNotContain(experiment, new ImageDB(db.RootPath).GetRegisteredExperiments());

            // No storage exists until CreateAnalysisStorage makes it.
            Assert.Null(db.GetAnalysisStorage(experiment, analysis));
            var storage = db.CreateAnalysisStorage(experiment, analysis);
            File.WriteAllText(Path.Combine(storage.Path, "description.xml"), "<Analysis />");
            // A sibling folder that is not an analysis must not appear in the listing.
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(storage.Path), "not an analysis"));
            Assert.Equal(new[] { analysis }, db.ListAnalysisStorages(experiment));
            Assert.Equal(storage.Path, db.GetAnalysisStorage(experiment, analysis).Path);

            // Removes every analysis of the experiment.
            db.DeleteAllAnalysisStorage(experiment);
            Assert.Empty(db.ListAnalysisStorages(experiment));
        }

        [Fact]
        public void MoveDestination_MustBeAnEmptyFolderOutsideTheDatabase()
        {
            var db = new ImageDB(MakeDatabase("Move", Guid.NewGuid()));
            string full = Path.Combine(mTemp, "full");
            Directory.CreateDirectory(full);
            File.WriteAllText(Path.Combine(full, "x.txt"), "x");

            // A trailing separator still counts as the current root.
            Assert.Equal(ImageDB.MoveOperation.DestinationError.SameAsCurrent, db.CreateMoveOperation(db.RootPath + Path.DirectorySeparatorChar).CheckDestination());
            Assert.Equal(ImageDB.MoveOperation.DestinationError.ChildOfCurrent, db.CreateMoveOperation(Path.Combine(db.RootPath, "Sub")).CheckDestination());
            // A relative path is not a file system location.
            Assert.Equal(ImageDB.MoveOperation.DestinationError.NotFileLocation, db.CreateMoveOperation("relative").CheckDestination());
            // A folder holding a file is not empty, while a path that does not exist yet is
            // accepted.
            Assert.Equal(ImageDB.MoveOperation.DestinationError.NotEmpty, db.CreateMoveOperation(full).CheckDestination());
            Assert.Equal(ImageDB.MoveOperation.DestinationError.None, db.CreateMoveOperation(Path.Combine(mTemp, "new")).CheckDestination());
        }

        [Fact]
        public void ExportDestination_MustLieApartFromTheSource()
        {
            var db = new ImageDB(MakeDatabase("Export", Guid.NewGuid()));

            // The destination is checked against the source root. The root itself, a folder inside
            // it, a folder containing it and an existing file are each refused with their own
            // code.
            Assert.Equal(ImageDB.ExportOperation.DestinationError.SameAsSource, db.CreateExportOperation(db.RootPath, null, null, null).CheckDestination());
            Assert.Equal(ImageDB.ExportOperation.DestinationError.CannotExportToSubdirectory, db.CreateExportOperation(Path.Combine(db.RootPath, "Images"), null, null, null).CheckDestination());
            // mTemp is the parent of the database root.
            Assert.Equal(ImageDB.ExportOperation.DestinationError.CannotExportToParentDirectory, db.CreateExportOperation(mTemp, null, null, null).CheckDestination());
            // This path names the XML file, not a folder.
            Assert.Equal(ImageDB.ExportOperation.DestinationError.InvalidDestination, db.CreateExportOperation(Path.Combine(db.RootPath, ImageDB.XmlFileName), null, null, null).CheckDestination());
            Assert.Equal(ImageDB.ExportOperation.DestinationError.None, db.CreateExportOperation(Path.Combine(mTemp, "new"), null, null, null).CheckDestination());
        }

        [Fact]
        public void Move_TakesTheDatabaseEntriesToTheNewRootAndLeavesOtherFiles()
        {
            var guid = Guid.NewGuid();
            var db = new ImageDB(MakeDatabase("Moving", guid));
            string oldRoot = db.RootPath, newRoot = Path.Combine(mTemp, "moved");
            // A file the database did not create, used to check that the move leaves it behind.
            File.WriteAllText(Path.Combine(oldRoot, "notes.txt"), "mine");
            var changed = new List<string>();
            db.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            var op = db.CreateMoveOperation(newRoot);
            // Perform has finished when it returns, so the checks below see the final state.
            op.Perform(CancellationToken.None, null);

            Assert.True(op.Success);
            // RootPath switches to the new folder and is announced through PropertyChanged.
            Assert.Equal(newRoot, db.RootPath);
            Assert.Contains(nameof(ImageDB.RootPath), changed);
            Assert.Equal(guid, ImageDB.DatabaseAt(newRoot));
            Assert.True(File.Exists(Path.Combine(newRoot, ImageDB.DatabaseFolderName, ImageDB.DatabaseFileName)));
            // Only the foreign file stays at the old root; the database folders and the XML have
            // gone.
            Assert.Equal(new[] { "notes.txt" }, Directory.GetFileSystemEntries(oldRoot).Select(Path.GetFileName));
            // IsBusy is false once Perform returns.
            Assert.False(db.IsBusy);
        }

        [Fact]
        public void Delete_RemovesTheDatabaseEntriesAndTellsListeners()
        {
            var db = new ImageDB(MakeDatabase("Deleting", Guid.NewGuid()));
            string other = Path.Combine(db.RootPath, "notes.txt");
            File.WriteAllText(other, "mine");
            ImageDB deleted = null;
            // Deleted passes the database that was deleted.
            db.Deleted += d => deleted = d;

            db.CreateDeleteOperation().Perform(CancellationToken.None, null);

            Assert.Same(db, deleted);
            // The first delete removes only the database's own entries, and the root survives
            // because notes.txt is still in it.
            Assert.Equal(new[] { other }, Directory.GetFileSystemEntries(db.RootPath));
            File.Delete(other);
            db.CreateDeleteOperation().Perform(CancellationToken.None, null);
            // With the root empty, the second delete removes the folder itself.
            Assert.False(Directory.Exists(db.RootPath));
        }

        [Fact]
        public void Open_OnLocalDb_MigratesTheCompactFileUpToTheMissingInstance()
        {
            string root = MakeDatabase("Old", Guid.NewGuid());
            string folder = Path.Combine(root, ImageDB.DatabaseFolderName);
            // The migration joins the folder and file with a backslash (Windows).
            File.WriteAllBytes(folder + "\\" + DatabaseEdition.SqlCe.FileName, new byte[16]);
            // The edition is switched after the folder is made, so Open now looks for LocalDB and
            // finds only the compact file to migrate.
            GlobalSetting.SelectedDatabase = DatabaseEdition.LocalDb;
            var output = new StringWriter();
            var console = Console.Out;
            // Migration reports go to the console. The output is captured, and the finally puts
            // the original writer back so that later tests print normally.
            Console.SetOut(output);
            try
            {
                var db = new ImageDB(root);
                db.Close(db.Open(true));
            }
            finally
            {
                Console.SetOut(console);
            }

            // No "does not exist" message means the compact file was found where the migration
            // looks, and the run then stops because the LocalDB instance is missing.
            Assert.DoesNotContain("does not exist", output.ToString());
            Assert.Contains("The database could not be migrated: RenrivanLocalDb instance is not created!", output.ToString());
        }

        [Fact]
        public void FrameCellList_SavesAgainALoadedCellWhoseOutlineWasNotStored()
        {
            // One cell with a four-value perimeter.
            var list = new ADSFrameCellList { Cells = new[] { new ADSCell { Perimeter = new[] { 1, 2, 3, 4 } } } };
            list.SaveCells();
            // The perimeter is not stored, so after this load the cell has none, and the second
            // round trip must still save and load the cell without it.
            list.LoadCells();

            list.SaveCells();
            list.LoadCells();

            Assert.Single(list.Cells);
            // The perimeter comes back null, not as an empty array.
            Assert.Null(list.Cells[0].Perimeter);
        }

        [Fact]
        public void LocalDbNames_FollowTheStoreFileAndFolder()
        {
            GlobalSetting.SelectedDatabase = DatabaseEdition.LocalDb;

            // The path is built from the root, the Database folder and phidbdata.mdf; a null root
            // gives an empty string, not an exception.
            Assert.Contains(@"AttachDbFilename=C:\Data\Cells\Database\phidbdata.mdf;", LocalDbConnectionBuilder.GetAtachedDatabaseConnectionStringForPath(@"C:\Data\Cells"));
            Assert.Equal(string.Empty, LocalDbConnectionBuilder.GetAtachedDatabaseConnectionStringForPath(null));

            string store = Path.Combine(mTemp, "Cells", ImageDB.ExperimentsFolderName, "exp1", ImageDB.DataStoreFolderName, "ads.mdf");
            // A store inside an experiment's data store folder is named after the experiment
            // folder, exp1.
            Assert.Equal("Ads_exp1", LocalDbUtils.ExtractAdsCashNameFrom(store));
            // Any other file takes its name without extension, cache7, behind the Anl_ prefix.
            Assert.Equal("Anl_cache7", LocalDbUtils.ExtractAdsCashNameFrom(Path.Combine(mTemp, "cache7.mdf")));
            // An empty file name gives null.
            Assert.Null(LocalDbUtils.ExtractAdsCashNameFrom(Path.Combine(mTemp, ".mdf")));
        }
    }
}
