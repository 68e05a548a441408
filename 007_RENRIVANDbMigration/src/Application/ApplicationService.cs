/*
 * Runs the migration workflow for callers. It turns a Request into a MigrationRequest, hands the
 * migrate, delete and existence-check work to MigrationService, and copies each
 * MigrationResponse's message and success flag into a Respons. The constructor must run first: it
 * fixes the database directory and installs the process-wide logger through LoggerManager. Classes
 * that read LoggerManager in static initializers, such as XmlImageDbReader and ConnectionManager,
 * capture whatever logger is set when they are first touched. The migrate, delete and exists
 * operations catch their own exceptions and report them in the returned object. The two
 * pre-migration calls instead log the error and return null.
 */
using RENRIVAN.DbMigration.Common;
using RENRIVAN.DbMigration.DataAccess.Repositories;
using RENRIVAN.DbMigration.Domain;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace RENRIVAN.DbMigration.Application
{
    /// <summary>
    /// In ApplicationService the Respons-returning methods report failures through Succeeded and
    /// Message instead of throwing, while the PreMigrationRespons methods return null on an
    /// exception.
    /// </summary>
    public interface IApplicationService
    {
        Task<Respons> MigrateDatabaseAsync();
        Respons MigrateDatabase();
        Task<Respons> DeleteDatabaseAsync();
        Respons CheckIfDatabaseExists();        
        Task<PreMigrationRespons> GetSqlCeDatabaseRowCountsAndSize();
        PreMigrationRespons CheckAndPrepareLocalDb();

        ITimingService TimeMeasuringService { get; }
    }

    /// <summary>
    /// Result of the pre-migration checks. The constructor starts every field empty, false or zero,
    /// so a field a method never sets keeps that value.
    /// </summary>
    public class PreMigrationRespons
    {
        public string Path { get; }

        // Public settable property with a common initialization
        public string Message { get; set; }
        // Public settable property with a common initialization
        public bool Succeeded { get; set; }
        // Public settable property with a common initialization
        public bool IsReady { get; set; }

        // Constructor to initialize common properties
        public PreMigrationRespons(string path)
        {
            Path = path;
            Message = string.Empty;
            Succeeded = false;
            IsReady = false;
            TableRowCounts = new Dictionary<string, int>();
            TotalRowCounts = 0;
            DatabaseSize = 0;
        }

        /// <summary>
        /// Replaced by the repository's dictionary in GetSqlCeDatabaseRowCountsAndSize, where a
        /// value of -1 marks a table whose count could not be read.
        /// </summary>
        public Dictionary<string, int> TableRowCounts;        
        public long TotalRowCounts;
        public long DatabaseSize;
    }

    public sealed class ApplicationService : IApplicationService
    {
        /// <summary>
        /// Keeps the full file path given by the caller; the pre-migration checks open this exact
        /// file.
        /// </summary>
        private Request mRequest;
        /// <summary>
        /// Built once in the constructor from the directory of mRequest.Path and shared by every
        /// MigrationService call.
        /// </summary>
        private MigrationRequest mMigrationRequest;
        public ILogger mLogger { get; private set; }

        /// <summary>
        /// Used by MigrateDatabaseAsyncWithTimere to time a whole migration.
        /// </summary>
        public ITimingService TimeMeasuringService { get; private set; }

        /// <summary>
        /// Constructor that accepts the request. The request holds the path to the specified Sql CE database.
        /// The migration create the migration connection string with settings for dedicate settings.
        /// Logger is initialized with specific logger implementation.
        /// </summary>
        /// <param name="request"></param>
        public ApplicationService(Request request, ILogger logger)
        {
            // A null request throws ArgumentException with this message, not
            // ArgumentNullException.
            mRequest = request ?? throw new ArgumentException("Request can not be null!");
            if (request.Path == null)
                throw new ArgumentException("Path cannot be null or empty!");
            // Only the directory is passed on, so for C:\images\set1\db.sdf the migration side
            // sees C:\images\set1. ConnectionManager appends the default SQL CE file name to that
            // directory, so the file name given in the request does not choose the migrated file.
            mMigrationRequest = new MigrationRequest(Path.GetDirectoryName(request.Path), request.DoVerify);

            // LoggerManager keeps a single static logger, so a second ApplicationService replaces
            // it for every reader. A null logger falls back to ConsoleLogger.
            LoggerManager.Initialize(logger ?? new ConsoleLogger());
            mLogger = LoggerManager.GetLogger();
            TimeMeasuringService = new TimingService();
        }
        /// <summary>
        /// Runs the synchronous MigrateDatabaseByDbPath on a thread-pool thread so the caller is
        /// not blocked. Because of ConfigureAwait(false), the finish log and the return may
        /// continue on a pool thread instead of the caller's context.
        /// </summary>
        private async Task<MigrationResponse> MigrateByDbPathAsync()
        {
            var migrationService = new MigrationService();
            mLogger.Log("Start processing database in: " + Path.GetDirectoryName(mRequest.Path));
            var response = await Task.Run(() => { return migrationService.MigrateDatabaseByDbPath(mMigrationRequest); }).ConfigureAwait(false);
            mLogger.Log("Finished processing database  " + Path.GetDirectoryName(mRequest.Path));
            return response;
        }
        /// <summary>
        /// Blocking counterpart of MigrateByDbPathAsync: the migration runs on the calling thread.
        /// </summary>
        private MigrationResponse MigrateByDbPath()
        {
            var migrationService = new MigrationService();

            mLogger.Log("Start processing database in: " + Path.GetDirectoryName(mRequest.Path));
            var response = migrationService.MigrateDatabaseByDbPath(mMigrationRequest);
            mLogger.Log("Finished processing database in: " + Path.GetDirectoryName(mRequest.Path));
            return response;
        }
        /// <summary>
        /// Any exception from the migration or its logging becomes Succeeded=false with the
        /// exception text prefixed by "Failed to migrate ".
        /// </summary>
        public async Task<Respons> MigrateDatabaseAsync()
        {
            var respons = new Respons(mRequest.Path);
            try
            {
                var migrationResponse = await MigrateByDbPathAsync().ConfigureAwait(false);
                respons.Message = migrationResponse.LastMessage;
                respons.Succeeded = migrationResponse.Succeeded;
                return respons;
            }
            catch (Exception ex)
            {
                respons.Message = "Failed to migrate " + ex.Message;
                respons.Succeeded = false;
                return respons;
            }
        }
        /// <summary>
        /// Same flow as MigrateDatabaseAsync, wrapped in TimeMeasuringService. If the migration
        /// throws, the timing log is skipped and the catch below fills respons.
        /// </summary>
        private async Task<Respons> MigrateDatabaseAsyncWithTimere()
        {
            var respons = new Respons(mRequest.Path);
            try
            {
                var timing = await TimeMeasuringService.MeasureMethodAsync(async () =>
                {
                    var migrationResponse = await MigrateByDbPathAsync().ConfigureAwait(false);
                    // The lambda writes into respons from the enclosing scope, so the result is
                    // already set when the measured task finishes.
                    respons.Message = migrationResponse.LastMessage;
                    respons.Succeeded = migrationResponse.Succeeded;
                }).ConfigureAwait(false);

                // Converts milliseconds to minutes rounded to three decimals, e.g. 90500 ms / 1000
                // / 60 = 1.50833 becomes 1.508.
                var es = Math.Round(timing.ElapsedMilliseconds / 1000.0 / 60.0, 3);
                mLogger.Log($"MigrateDatabaseAsync took {es} minutes");


                return respons;
            }
            catch (Exception ex)
            {
                respons.Message = "Failed to migrate " + ex.Message;
                respons.Succeeded = false;
                return respons;
            }
        }
        public Respons MigrateDatabase()
        {
            var respons = new Respons(mRequest.Path);
            try
            {
                var migrationResponse = MigrateByDbPath();
                respons.Message = migrationResponse.LastMessage;
                respons.Succeeded = migrationResponse.Succeeded;
                return respons;
            }
            catch (Exception ex)
            {
                respons.Message = "Failed to migrate " + ex.Message;
                respons.Succeeded = false;
                return respons;
            }
        }
        /// <summary>
        /// Runs the synchronous DeleteDatabase on a pool thread and maps its message and success
        /// into a Respons, or the exception text on failure.
        /// </summary>
        public async Task<Respons> DeleteDatabaseAsync()
        {
            var respons = new Respons(mRequest.Path);
            try
            {
                var service = new MigrationService();
                var migrationResponse = await Task.Run(() => { return service.DeleteDatabase(mMigrationRequest); }).ConfigureAwait(false);
                respons.Message = migrationResponse.LastMessage;
                respons.Succeeded = migrationResponse.Succeeded;
                return respons;
            }
            catch (Exception ex)
            {
                respons.Message = "Failed to delete the database " + ex.Message;
                respons.Succeeded = false;
                return respons;
            }
        }
        /// <summary>
        /// Synchronous. DbExist is copied only on the success path; after an exception it keeps the
        /// false set by the Respons constructor.
        /// </summary>
        public Respons CheckIfDatabaseExists()
        {
            var respons = new Respons(mRequest.Path);
            try
            {
                var migrationService = new MigrationService();
                var migrationResponse = migrationService.CheckDatabaseExists(mMigrationRequest);
                respons.Message = migrationResponse.LastMessage;
                respons.Succeeded = migrationResponse.Succeeded;
                respons.DbExist = migrationResponse.DbExist;
                return respons;
            }
            catch (Exception ex)
            {
                respons.Message = "Failed to delete the database " + ex.Message;
                respons.Succeeded = false;
                return respons;
            }
        }
        /// <summary>
        /// Unlike the migration methods, this opens the SQL CE file at the full request path, not
        /// the directory. Any exception is logged and turns into a null result, so callers must
        /// check for null.
        /// </summary>
        public async Task<PreMigrationRespons> GetSqlCeDatabaseRowCountsAndSize()
        {
            var respons = new PreMigrationRespons(mRequest.Path);                      
            try
            {
                var migrationConnectionString = $"Data Source={mRequest.Path};Persist Security Info=False;";

                var repository = new SqlCeAssessmentRepository(migrationConnectionString);
                var tableRowCounts = await repository.GetTableRowCountsAsync();
                respons.TableRowCounts = tableRowCounts;

                // Only logs failed tables. Entries with -1 stay in TableRowCounts, so callers see
                // which counts are missing.
                foreach (var tableInfo in tableRowCounts)
                {
                    if (tableRowCounts[tableInfo.Key] == -1)
                    {
                        mLogger.Log($"Table: {tableInfo.Key}, Row Count: Error retrieving row count");
                        
                    }

                }

                long databaseSize = await repository.GetDatabasePhysicalSizeAsync();                
                respons.DatabaseSize = databaseSize;

                // Read from the repository after both awaited calls have finished.
                respons.TotalRowCounts = repository.TotalRowCount;

            }
            catch (Exception ex)
            {
                mLogger.Log("An unexpected error occurred: " + ex.Message);
                return null;
            }            
            return respons;           
        }        
        /// <summary>
        /// Delegates to the static DoPrepareLocalDb. instanceName is used only in the log text, so
        /// it is not tied to DefaultSettings.LocalDbInstanceName. Only IsReady is set; Succeeded
        /// keeps its constructor value of false, and an exception returns null.
        /// </summary>
        public PreMigrationRespons CheckAndPrepareLocalDb()
        {
            var instanceName = "RenrivanLocalDb";
            var respons = new PreMigrationRespons(mRequest.Path);
            try
            {
                var result = LocalDbAssessmentRepository.DoPrepareLocalDb();
                if (result == false)
                {
                    mLogger.Log($"Did not managed to create instance '{instanceName}'!");
                }
                else
                {
                    mLogger.Log($"LocalDB instance '{instanceName}' is ready for database operations.");
                }
                respons.IsReady = result;
            }
            catch (Exception ex)
            {
                mLogger.Log($"An error occurred: {ex.Message}");
                return null;
            }
            return respons;
        }
    }

}
