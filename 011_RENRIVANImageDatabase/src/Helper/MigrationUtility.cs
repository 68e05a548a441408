/*
 * Wraps the DbMigration ApplicationService to count the rows of a source database at a given path,
 * and turns that count into a migration time estimate or a plain total. Each public method builds
 * its own service from a Request(path, true) and awaits GetSqlCeDatabaseRowCountsAndSize. Failures
 * are written to the console and replaced by an empty string or zero, never rethrown. The private
 * members pass through to the service's row count and CheckAndPrepareLocalDb calls.
 */
using System;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using RENRIVAN.Common;

namespace RENRIVAN.ImageDatabase.Helper
{
    public class MigrationUtility
    {
        /// <summary>
        /// Returns MigrationTimeEstimater's PreMigrationEstimatedTime for the counted rows. An
        /// empty string comes back for an empty path, a row count of zero or less, or any
        /// exception. So an empty result does not tell the caller which of these occurred.
        /// </summary>
        public static async Task<string> GetDbMigrationPreEstimateAsync(string path)
        {
            string updateTimeEstimate = string.Empty;

            try
            {
                if (!string.IsNullOrEmpty(path))
                {

                    // This service is built with a null second argument, while the other methods
                    // pass a MigrationConsoleLogger.
                    var service = new RENRIVAN.DbMigration.Application.ApplicationService(new RENRIVAN.DbMigration.Application.Request(path, true), null);
                    var repons = await service.GetSqlCeDatabaseRowCountsAndSize();

                    if (repons.TotalRowCounts > 0)
                    {
                        Console.WriteLine($"Number of records in database: {repons.TotalRowCounts}");
                        var migrationEstimator = new MigrationTimeEstimater(repons.TotalRowCounts);
                        updateTimeEstimate = migrationEstimator.PreMigrationEstimatedTime;
                    }
                    else
                    {
                        Console.WriteLine("Database is empty or has no records.");
                    }
                }
                else
                {
                    Console.WriteLine("Invalid path provided.");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred estimating update time: " + ex.Message);
                updateTimeEstimate = string.Empty;

            }



            return updateTimeEstimate;
        }

        /// <summary>
        /// Returns the TotalRowCounts reported by the service. An empty path or any exception gives
        /// 0, the same value as an empty database.
        /// </summary>
        public static async Task<long> GetTotalRowCountInDatabaseAsync(string dbPath)
        {
            long totalRowCount = 0;

            try
            {
                if (!string.IsNullOrEmpty(dbPath))
                {

                    var service = new RENRIVAN.DbMigration.Application.ApplicationService(new RENRIVAN.DbMigration.Application.Request(dbPath, true), new MigrationConsoleLogger());
                    var repons = await service.GetSqlCeDatabaseRowCountsAndSize();
                    totalRowCount = repons.TotalRowCounts;

                }
                else
                {
                    Console.WriteLine("Invalid path provided.");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error retriving records number from database:" + ex.Message);
            }

            return totalRowCount;
        }


        /// <summary>
        /// Builds its own service for the path and returns the full count and size response instead
        /// of only the total.
        /// </summary>
        private async Task<RENRIVAN.DbMigration.Application.PreMigrationRespons> CheckSourceDatabaseAdapter(string dbPath)
        {

            var service = new RENRIVAN.DbMigration.Application.ApplicationService(new RENRIVAN.DbMigration.Application.Request(dbPath, true), new MigrationConsoleLogger());
            return await service.GetSqlCeDatabaseRowCountsAndSize();


        }
        /// <summary>
        /// The request argument is not read; only the given service is queried.
        /// </summary>
        private async Task<RENRIVAN.DbMigration.Application.PreMigrationRespons> CheckSourceDatabase(DbMigration.Application.Request request, DbMigration.Application.ApplicationService service)
        {
            return await service.GetSqlCeDatabaseRowCountsAndSize();
        }

        /// <summary>
        /// Synchronous pass-through to the service's CheckAndPrepareLocalDb; the request argument
        /// is not read.
        /// </summary>
        private RENRIVAN.DbMigration.Application.PreMigrationRespons CheckLocalDb(DbMigration.Application.Request request, DbMigration.Application.ApplicationService service)
        {
            return service.CheckAndPrepareLocalDb();
        }


    }
}
