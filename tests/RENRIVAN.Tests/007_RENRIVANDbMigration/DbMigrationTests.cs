/*
 * Runs the database-migration service on temporary folders holding imagedb.xml and a 1234-byte
 * .sdf, and checks the message each operation gives when it cannot reach the RenrivanLocalDb
 * instance. It also checks the SQL text built by LocalDbQueryFactory and the conversions in
 * HelperUtil. xUnit creates a new instance of the class for each test and disposes it afterwards.
 * MakeDatabase records its folder in mRoot, and Dispose deletes that folder. The constructor
 * installs a console logger only if none is set yet, before any service is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RENRIVAN.DbMigration.DataAccess.Queries;
using RENRIVAN.DbMigration.Application;
using RENRIVAN.DbMigration.Common;
using RENRIVAN.DbMigration.DataAccess.Models;
using Xunit;

namespace RENRIVAN.Tests.DbMigration
{
    /// <summary>
    /// The jobs of 007 over the SQL Server Compact stand-in. There is no LocalDB here, so each job
    /// runs up to the point where it needs the RenrivanLocalDb instance and must report that.
    /// </summary>
    public class DbMigrationTests : IDisposable
    {
        /// <summary>
        /// Stays null in tests that never call MakeDatabase, so Dispose only deletes a folder that
        /// was actually created.
        /// </summary>
        private string mRoot;

        /// <summary>
        /// Setting the logger only when none exists keeps later instances from replacing the logger
        /// that the static fields already cached.
        /// </summary>
        public DbMigrationTests()
        {
            // Several 007 classes cache the logger in a static field on first use.
            if (LoggerManager.GetLogger() == null)
                LoggerManager.Initialize(new ConsoleLogger());
        }

        public void Dispose()
        {
            if (mRoot != null)
                Directory.Delete(mRoot, true);
        }

        /// <summary>
        /// Lays out root\imagedb.xml and root\db\phidbdata.sdf and returns the .sdf path. The
        /// migration joins the folder and file with a backslash (Windows), so under Mono that name
        /// is written too.
        /// </summary>
        private string MakeDatabase(bool withSdf = true, bool withXml = true)
        {
            // Each call makes a new GUID-named root and overwrites mRoot. Each test calls it at
            // most once.
            var root = mRoot = Path.Combine(Path.GetTempPath(), "dbmig-" + Guid.NewGuid().ToString("N"));
            var folder = Path.Combine(root, "db");
            Directory.CreateDirectory(folder);
            if (withXml)
                File.WriteAllText(Path.Combine(root, "imagedb.xml"), "<ImageDB><ImageDatabase Name=\"Cells 2019\" /></ImageDB>");
            var sdfPath = Path.Combine(folder, DefaultSettings.MsSqlCeDefaultDatabaseName);
            if (withSdf)
            {
                File.WriteAllBytes(sdfPath, new byte[1234]);
                // On Windows this rewrites the same file. Under Mono it creates a second file
                // whose name contains the backslash, with the same 1234 bytes, so either path
                // gives the same size.
                File.WriteAllBytes(folder + "\\" + DefaultSettings.MsSqlCeDefaultDatabaseName, new byte[1234]);
            }
            return sdfPath;
        }

        [Fact]
        public void Request_RejectsBlankPathAndNullRequest()
        {
            // A path of only whitespace counts as blank.
            Assert.Throws<ArgumentException>(() => new Request("  "));
            Assert.Throws<ArgumentException>(() => new ApplicationService(null, null));
        }

        [Theory]
        [InlineData(false, true, "Database file does not exist")]
        [InlineData(true, false, "Did not managed to read database name")]
        [InlineData(true, true, "RenrivanLocalDb instance is not created!")]
        public void CheckIfDatabaseExists_ReportsWhyItCannotTell(bool withSdf, bool withXml, string reason)
        {
            // Leaving out the .sdf or imagedb.xml stops the check at that step. With both present,
            // it gets as far as LocalDb, as the three data rows show.
            var service = new ApplicationService(new Request(MakeDatabase(withSdf, withXml)), null);

            var respons = service.CheckIfDatabaseExists();

            Assert.False(respons.Succeeded);
            Assert.False(respons.DbExist);
            Assert.Contains(reason, respons.Message);
        }

        [Fact]
        public async Task DeleteDatabaseAsync_WithoutLocalDb_Fails()
        {
            var service = new ApplicationService(new Request(MakeDatabase()), null);

            var respons = await service.DeleteDatabaseAsync();

            Assert.False(respons.Succeeded);
            Assert.Equal("RenrivanLocalDb instance is not created!", respons.Message);
        }

        [Fact]
        public void MigrateDatabase_OpensSourceThenStopsAtMissingLocalDb()
        {
            var service = new ApplicationService(new Request(MakeDatabase(), true), null);

            var respons = service.MigrateDatabase();

            Assert.False(respons.Succeeded);
            Assert.Equal("RenrivanLocalDb instance is not created!", respons.Message);
        }

        [Fact]
        public async Task MigrateDatabaseAsync_Timed_WithoutSource_ReturnsErrorText()
        {
            var service = new ApplicationService(new Request(MakeDatabase(withSdf: false)), null);
            Respons respons = null;

            // MeasureMethodAsync times the lambda, which also stores the response. Once it
            // returns, the timing must no longer be running.
            var timing = await service.TimeMeasuringService.MeasureMethodAsync(async () => respons = await service.MigrateDatabaseAsync());

            Assert.False(timing.IsRunning);
            Assert.False(respons.Succeeded);
            Assert.StartsWith("Failed to migrate ", respons.Message);
        }

        [Fact]
        public async Task GetSqlCeDatabaseRowCountsAndSize_ReportsFileSize()
        {
            var service = new ApplicationService(new Request(MakeDatabase()), null);

            var respons = await service.GetSqlCeDatabaseRowCountsAndSize();

            // The size is the .sdf's length, 1234 bytes as written by MakeDatabase, and is
            // reported even without LocalDb.
            Assert.Equal(1234, respons.DatabaseSize);
        }

        [Fact]
        public void CheckAndPrepareLocalDb_WithoutLocalDb_IsNotReady()
        {
            var service = new ApplicationService(new Request(MakeDatabase()), null);

            var respons = service.CheckAndPrepareLocalDb();

            Assert.False(respons.IsReady);
        }

        [Fact]
        public void CreateDatabaseQuery_QuotesNameAndFiles()
        {
            // In the bracketed name, ']' doubles to ']]'. In the string literals, each quote
            // doubles. In the logical names, ']', the space and the quote each become '_', so
            // "Cell]s O'Neil" gives Cell_s_O_Neil.
            var db = new CustomDatabase { DatabaseName = "Cell]s O'Neil", DatabaseFilePath = @"C:\Data\O'Neil" };

            var sql = LocalDbQueryFactory.CreateDatabaseQuery(db);

            Assert.Equal(@"CREATE DATABASE [Cell]]s O'Neil] ON PRIMARY (NAME = 'Cell_s_O_Neil_phidbdata_data', FILENAME = 'C:\Data\O''Neil\phidbdata.mdf') LOG ON (NAME = 'Cell_s_O_Neil_phidbdata_log', FILENAME = 'C:\Data\O''Neil\phidbdata.ldf')", sql);
        }

        [Fact]
        public void TableScripts_AgreeAndCreateEveryTableThatKeysAndConstraintsName()
        {
            // normalize removes whitespace around brackets, parentheses, commas and semicolons and
            // collapses other whitespace runs to one space, so scripts that differ only in layout
            // compare equal.
            Func<string, string> normalize = q => Regex.Replace(Regex.Replace(q, @"\s*([\[\](),;])\s*", "$1"), @"\s+", " ").Trim();
            var statements = LocalDbQueryFactory.CreateTableListQuery().Select(normalize).ToList();
            // Takes the table name from each CREATE TABLE statement. Any other statement gives an
            // empty string.
            var created = statements.Select(q => Regex.Match(q, @"^CREATE TABLE\[(\w+)\]").Groups[1].Value);
            // Collects every table named after ALTER TABLE or REFERENCES in the key and constraint
            // scripts. Each of these must also be created by the table list.
            var altered = Regex.Matches(LocalDbQueryFactory.CreatePrimaryKeyQuery() + LocalDbQueryFactory.CreateConstraintQuery(), @"(?:ALTER TABLE|REFERENCES) \[(\w+)\]")
                .Cast<Match>().Select(m => m.Groups[1].Value).Distinct();

            Assert.Empty(altered.Except(created));
            // After normalizing, the single tables script must equal the list's statements joined
            // with nothing between them.
            Assert.Equal(string.Join("", statements), normalize(LocalDbQueryFactory.CreateTablesQuery()));
        }

        [Fact]
        public void GetDbNullableValue_ConvertsOrGivesNull()
        {
            // A short converts to int and a lowercase string parses to the enum value. DBNull and
            // an unconvertible string both give null instead of throwing.
            Assert.Equal(5, HelperUtil.GetDbNullableValue<int>((short)5));
            Assert.Equal(DayOfWeek.Monday, HelperUtil.GetDbNullableValue<DayOfWeek>("monday"));
            Assert.Null(HelperUtil.GetDbNullableValue<int>(DBNull.Value));
            Assert.Null(HelperUtil.GetDbNullableValue<int>("not a number"));
        }
    }
}
