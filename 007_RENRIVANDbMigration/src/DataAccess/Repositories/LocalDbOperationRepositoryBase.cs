/*
 * Shared SQL Server helpers used by the rebuild, migration and maintenance repositories: they
 * check whether a database is registered, take it offline, end its sessions, drop it and delete
 * its files. Each helper opens a short-lived connection. CheckIfDatabaseExists and DeleteFiles let
 * exceptions reach the caller; the other helpers catch every exception and return false, so
 * callers learn of failure only from the result.
 */
using RENRIVAN.DbMigration.DataAccess.Models;
using System;
using System.Data.SqlClient;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    internal class LocalDbOperationRepositoryBase : DatabasePreparationBase
    {
        public LocalDbOperationRepositoryBase(BaseMigrationInfo baseMigrationInfo) : base(baseMigrationInfo)
        {
        }

        /// <summary>
        /// ALTER and DROP DATABASE cannot take the name as a parameter, so it is placed inside
        /// square brackets with each closing bracket doubled. For example, a]b becomes a]]b; a null
        /// name yields null.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Counts rows in sys.databases with exactly this name. A null name is sent as an empty
        /// string, matches no row and gives false. Connection or query errors are not caught.
        /// </summary>
        public bool CheckIfDatabaseExists(string connectionString, string databaseName)
        {
            using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                connection.Open();
                string query = "SELECT COUNT(*) FROM sys.databases WHERE name = @databaseName";

                using (var sqlCommand = new System.Data.SqlClient.SqlCommand(query, connection))
                {
                    sqlCommand.Parameters.AddWithValue("@databaseName", (object)databaseName ?? string.Empty);
                    int result = (int)sqlCommand.ExecuteScalar();
                    return result > 0;
                }
            }
        }

        /// <summary>
        /// Any exception yields false, and nothing is logged.
        /// </summary>
        public bool SetDatabaseToOffline(string connectionString, string databaseName)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();

                    string sql = $"ALTER DATABASE [{EscapeIdentifier(databaseName)}] SET OFFLINE";

                    using (var sqlCommand = new System.Data.SqlClient.SqlCommand(sql, connection))
                    {
                        sqlCommand.ExecuteNonQuery();
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public bool KillTheDatabaseProcess(string connectionString, string databaseName)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var sqlCommand = new System.Data.SqlClient.SqlCommand(
         "DECLARE @SQL varchar(max) " +
         "SELECT @SQL = COALESCE(@SQL,'') + 'Kill ' + Convert(varchar, session_id) + ';' " +
         "FROM sys.dm_exec_sessions " +
         "WHERE database_id = DB_ID(@databaseName) AND session_id <> @@SPId " +
         "EXEC(@SQL)",
         connection))
                    {
                        sqlCommand.Parameters.AddWithValue("@databaseName", (object)databaseName ?? string.Empty);
                        sqlCommand.ExecuteNonQuery();
                    }

                    mLogger.Log($"Droped all connection to {databaseName}.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets SINGLE_USER WITH ROLLBACK IMMEDIATE to disconnect other users, then drops the
        /// database. After a successful drop, there is nothing left to detach, so sp_detach_db is
        /// skipped.
        /// </summary>
        public bool ForceDetachDatabase(string connectionString, string databaseName)
        {
            // USE master comes first because a connection cannot drop the database it is currently
            // using. The detach command is guarded by DB_ID, so it runs only if the name is still
            // registered. A failure in any statement returns false without a log line.
            try
            {
                mLogger.Log($"Detaching database {databaseName}.");
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    using (var sqlCommand = new System.Data.SqlClient.SqlCommand(
        "USE master; ALTER DATABASE [" + EscapeIdentifier(databaseName) + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [" + EscapeIdentifier(databaseName) + "]",
                connection))
                    {
                        sqlCommand.ExecuteNonQuery();
                    }

                    using (var detachCommand = new System.Data.SqlClient.SqlCommand(
                       "IF DB_ID(@databaseName) IS NOT NULL EXEC sp_detach_db @dbname = @databaseName",
                connection))
                    {
                        detachCommand.Parameters.AddWithValue("@databaseName", (object)databaseName ?? string.Empty);
                        detachCommand.ExecuteNonQuery();
                    }

                    mLogger.Log($"Detached database {databaseName}.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// A plain DROP DATABASE fails while other sessions use the database. Any failure returns
        /// false, with only the Deleting line logged.
        /// </summary>
        public bool DeleteDatabase(string connectionString, string databaseName)
        {
            try
            {
                mLogger.Log("Deleting database " + databaseName);
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    string query = $"DROP DATABASE [{EscapeIdentifier(databaseName)}]";
                    using (var sqlCommand = new System.Data.SqlClient.SqlCommand(query, connection))
                    {
                        sqlCommand.ExecuteNonQuery();
                    }
                }
                mLogger.Log($"Database {databaseName} deleted successfully.");
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks each path separately, so either file may be missing, and File.Exists is false for
        /// a null or empty path. Errors from File.Delete, such as a locked file, are not caught
        /// here.
        /// </summary>
        public void DeleteFiles(string dataFilePath, string logFilePath)
        {
            if (System.IO.File.Exists(dataFilePath))
            {
                System.IO.File.Delete(dataFilePath);
            }
            if (System.IO.File.Exists(logFilePath))
            {
                System.IO.File.Delete(logFilePath);
            }
        }
    }


}
