/*
 * Gathers size figures for a SQL Server Compact database: a row count for each user table, their
 * sum, and the size of the database file on disk. GetTableRowCountsAsync lists tables from
 * INFORMATION_SCHEMA, counts each one on the same open connection and adds to TotalRowCount as it
 * goes. GetDatabasePhysicalSizeAsync reads the file length through GetDatabaseFilePath. Failures
 * are logged and reported as -1 counts or a size of 0 instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Threading.Tasks;
using RENRIVAN.DbMigration.Common;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{

    internal class SqlCeAssessmentRepository
    {
        private readonly string mConnectionString;
        /// <summary>
        /// Reset to 0 at the start of each GetTableRowCountsAsync call and complete only once that
        /// call finishes. Tables whose count failed add nothing.
        /// </summary>
        private long totalRowCount;

        internal long TotalRowCount => totalRowCount;

        private ILogger mLogger { get; } = LoggerManager.GetLogger();
        internal SqlCeAssessmentRepository(string connectionString)
        {
            mConnectionString = connectionString;
        }

        /// <summary>
        /// Example: table A with 10 rows, table B whose count throws and table C with 5 rows give
        /// {A: 10, B: -1, C: 5} and TotalRowCount 15. If opening or listing fails, the dictionary
        /// holds whatever was counted before the failure, possibly nothing.
        /// </summary>
        internal async Task<Dictionary<string, int>> GetTableRowCountsAsync()
        {
            var rowCounts = new Dictionary<string, int>();
            totalRowCount = 0;
            try
            {
                using (var connection = new SqlCeConnection(mConnectionString))
                {
                    await connection.OpenAsync();

                    var getTableNamesQuery = @"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'TABLE'";
                    using (var getTableNamesCommand = new SqlCeCommand(getTableNamesQuery, connection))
                    {
                        using (var reader = await getTableNamesCommand.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                var tableName = reader.GetString(0);

                                try
                                {
                                    // Brackets keep table names containing spaces or reserved
                                    // words valid in the count query.
                                    var countQuery = $"SELECT COUNT(*) FROM [{tableName}]";
                                    using (var countCommand = new SqlCeCommand(countQuery, connection))
                                    {
                                        var rowCount = (int)await countCommand.ExecuteScalarAsync();
                                        rowCounts[tableName] = rowCount;
                                        totalRowCount += rowCount;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    mLogger.Log($"An error occurred while counting rows in table {tableName}: {ex.Message}");
                                    rowCounts[tableName] = -1;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                mLogger.Log($"An error occurred while retrieving table names: {ex.Message}");
            }

            return rowCounts;
        }

        /// <summary>
        /// Returns the file length in bytes, or 0 when no file is found at the path or reading it
        /// fails.
        /// </summary>
        internal async Task<long> GetDatabasePhysicalSizeAsync()
        {
            long totalSize = 0;

            try
            {
                // Check if the connection string points to a file-based database
                var databaseFilePath = GetDatabaseFilePath();

                if (!string.IsNullOrEmpty(databaseFilePath) && File.Exists(databaseFilePath))
                {
                    var fileInfo = new FileInfo(databaseFilePath);
                    totalSize = fileInfo.Length;
                }
            }
            catch (Exception ex)
            {
                mLogger.Log($"An error occurred while getting the database physical size: {ex.Message}");
            }

            return totalSize;
        }

        /// <summary>
        /// Takes the Data Source from the connection string and returns it only if a file exists
        /// there; otherwise it logs the value and returns null, which the caller turns into size 0.
        /// A malformed connection string throws here and is caught by the caller.
        /// </summary>
        private string GetDatabaseFilePath()
        {
            // Extract the database file path from the connection string
            var dataSource = new SqlCeConnectionStringBuilder(mConnectionString).DataSource;

            // Check if the data source is a valid file path
            if (!string.IsNullOrEmpty(dataSource) && File.Exists(dataSource))
            {
                return dataSource;
            }

            mLogger.Log("Database file not found at: " + dataSource);
            return null;
        }

    }
}
