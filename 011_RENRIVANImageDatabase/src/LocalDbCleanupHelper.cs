/*
 * Finds SQL Server databases whose data file no longer exists on disk and removes them from the
 * server. RemoveOrphanedDatabases lists the row-data files in sys.master_files and, for each path
 * that File.Exists rejects, detaches the database and then drops it. Every helper opens its own
 * connection from the one static connection string, runs a single statement with a 60-second
 * timeout where set, and writes progress or errors to the console instead of throwing, so one
 * failed step never stops the steps or databases after it.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using RENRIVAN.ImageDatabase.Helper;

namespace RENRIVAN.ImageDatabase
{
    public class LocalDbCleanupHelper
    {
        /// <summary>
        /// Built once, when the class is first touched, from LocalDbConnectionBuilder; every method
        /// connects with this same string.
        /// </summary>
        private static readonly string mConnectionString = LocalDbConnectionBuilder.GetLocalDbConnectionString();

        public static void RemoveOrphanedDatabases()
        {
            try
            {
                using (var connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    // type = 0 keeps only rows data files, so log files are never checked; a
                    // database with several data files returns one row per file and can be visited
                    // more than once.
                    using (var command =
                        new SqlCommand("SELECT DB_NAME(database_id) AS name, physical_name FROM sys.master_files WHERE type = 0", connection))
                    using (var reader = command.ExecuteReader())
                    {
                        // The reader keeps this connection busy for the whole loop, which is why
                        // the detach and drop helpers open connections of their own.
                        while (reader.Read())
                        {
                            var dbName = reader["name"].ToString();
                            var filePath = reader["physical_name"].ToString();
                            Console.WriteLine("Processing " + filePath);
                            // File.Exists also returns false when the path cannot be reached or
                            // read by this process, so such a database is treated as missing too.
                            if (!File.Exists(filePath))
                            {
                                Console.WriteLine("Database '" + dbName + "' does not have a physical file. Deleting...");
                                // Detach runs before drop, and each catches its own errors, so the
                                // drop is still tried when the detach failed.
                                DetachDatabaseReference(dbName);
                                DropDatabase(dbName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures of the listing query or the read loop land here; they end
                // processing of all remaining databases.
                Console.WriteLine("An error occurred while removing orphaned databases: " + ex.Message);
            }
        }

        private static void SetSingleUserModeAndKillSessions(string databaseName)
        {
            try
            {
                // Database names cannot be sent as parameters, so the name is wrapped in brackets
                // with each "]" doubled, e.g. a]b becomes [a]]b]; a null name gives [].
                var sql = $"ALTER DATABASE [{databaseName?.Replace("]", "]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
                using (var connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.CommandTimeout = 60;
                        // WITH ROLLBACK IMMEDIATE rolls back open transactions of other
                        // connections so the switch does not wait for them.
                        command.ExecuteNonQuery();
                        Console.WriteLine("Database '" + databaseName + "' set to single-user mode.");
                    }
                }

                // Reached only if the ALTER succeeded, since any exception above jumps straight to
                // the catch.
                KillSessions(databaseName);
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while setting single-user mode and killing sessions for '" + databaseName + "': " + ex.Message);
            }
        }

        private static void KillSessions(string databaseName)
        {
            try
            {
                using (var connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    var commandText = "SELECT session_id FROM sys.dm_exec_sessions WHERE db_name(database_id) = @DatabaseName";
                    using (var command = new SqlCommand(commandText, connection))
                    {
                        // A null name is sent as DBNull, and a comparison with NULL matches no
                        // row, so no session is killed.
                        command.Parameters.AddWithValue("@DatabaseName", (object)databaseName ?? DBNull.Value);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int spid = reader.GetInt32(0);
                                // The KILL text is built from the integer read from the reader,
                                // not from the database name.
                                using (var killCommand = new SqlCommand($"KILL {spid}", connection))
                                {
                                    killCommand.CommandTimeout = 60;
                                    killCommand.ExecuteNonQuery();
                                    Console.WriteLine($"Killed session {spid} for database '{databaseName}'.");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while killing sessions for '" + databaseName + "': " + ex.Message);
            }
        }

        private static void SetDatabaseOffline(string databaseName)
        {
            // Uses the same bracket escaping as the single-user step; the statement is built
            // before the try, so only connection and execution errors are caught and logged.
            string sql = $"ALTER DATABASE [{databaseName?.Replace("]", "]]")}] SET AUTO_CLOSE ON";
            try
            {
                using (var connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.CommandTimeout = 60;
                        command.ExecuteNonQuery();
                        Console.WriteLine("Database '" + databaseName + "' set offline.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while setting offline '" + databaseName + "': " + ex.Message);
            }
        }
        
        private static void TryDeleteFromSystemCatalog(string databaseName)
        {
            try
            {
                using (var connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    const string sql = "DELETE FROM sys.databases WHERE name = @DatabaseName";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.CommandTimeout = 60;
                        command.Parameters.AddWithValue("@DatabaseName", databaseName);

                        // ExecuteNonQuery returns the number of rows affected, and that count
                        // alone picks which message is written.
                        int affectedRows = command.ExecuteNonQuery();

                        if (affectedRows > 0)
                        {
                            Console.WriteLine($"Successfully removed orphaned database '{databaseName}' from system catalog.");
                        }
                        else
                        {
                            Console.WriteLine($"No orphaned entry found for '{databaseName}' in system catalog.");
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                Console.WriteLine($"Failed to delete '{databaseName}' from sys.databases: {ex.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unexpected error when trying to delete '{databaseName}' from sys.databases: {ex.Message}");
            }
        }

        private static void DetachDatabaseReference(string databaseName)
        {
            // sp_detach_db takes the name as a parameter value, so no bracket escaping is needed
            // here, unlike the ALTER and DROP statements.
            string detachSql = "EXEC sp_detach_db @dbname = @DatabaseName";

            try
            {
                using (var connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand(detachSql, connection))
                    {
                        command.CommandTimeout = 60;
                        // A null name is passed as DBNull; whatever the procedure does with it is
                        // reported through the catch.
                        command.Parameters.AddWithValue("@DatabaseName", (object)databaseName ?? DBNull.Value);

                        command.ExecuteNonQuery();
                        Console.WriteLine("Database '" + databaseName + "' detached successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while detaching the database '" + databaseName + "': " + ex.Message);
            }
        }

        private static void DropDatabase(string databaseName)
        {
            try
            {
                // Same bracket escaping as the ALTER statements, e.g. a]b becomes DROP DATABASE
                // [a]]b].
                var dropDatabaseSql = $"DROP DATABASE [{databaseName?.Replace("]", "]]")}]";
                using (var connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand(dropDatabaseSql, connection))
                    {
                        command.CommandTimeout = 60;
                        command.ExecuteNonQuery();
                        Console.WriteLine("Database '" + databaseName + "' deleted successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed drop is only logged, so the caller goes on to the next orphaned entry.
                Console.WriteLine("An error occurred while dropping the database '" + databaseName + "': " + ex.Message);
            }
        }
    }
}
