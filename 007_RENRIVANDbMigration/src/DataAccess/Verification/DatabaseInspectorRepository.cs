/*
 * Opens a SQL Server Compact connection with the caller's string and answers whether it reached
 * the Open state. The connection is closed again when the method returns, and a failure to open
 * becomes a logged false instead of an exception.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using RENRIVAN.DbMigration.Common;

namespace RENRIVAN.DbMigration.DataAccess.Verification
{
    /// <summary>
    /// Tells whether the compact source database opens, before any migration step touches it.
    /// </summary>
    internal class DatabaseInspectorRepository : IInspectorRepository
    {
        private ILogger mLogger { get; } = LoggerManager.GetLogger();

        public bool DoVerifyDatabaseAvailability(string connectionString)
        {
            try
            {
                using (var connection = new SqlCeConnection(connectionString))
                {
                    connection.Open();
                    return connection.State == ConnectionState.Open;
                }
            }
            catch (Exception ex)
            {
                // Every exception type ends here, so a bad string, a missing file or a locked
                // database all give false.
                mLogger.Log("Database is not available: " + ex.Message);
                return false;
            }
        }
    }
}
