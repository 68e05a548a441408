/*
 * Attaches, detaches, renames, backs up and disconnects SQL Server databases by sending T-SQL over
 * SqlClient connections. DoAttachToDatabase and ManageDatabase share one decision path: open a
 * connection, look up a registered file for the name in sys.master_files, then keep it, detach and
 * reattach at the new path, or attach fresh. The Do-prefixed variants return success as a bool;
 * the others write to the console. Database and file names are spliced into CREATE, ALTER and
 * BACKUP text, so every such value goes through EscapeIdentifier or EscapeLiteral. Rename runs
 * four steps on separate connections and tries to restore the old name when one fails.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Cryptography.X509Certificates;
using RENRIVAN.Common;


namespace RENRIVAN.ImageDatabase.Helper
{
    public class LocalDbPreAttachHelper
    {

        /// <summary>
        /// Used by CheckDbLogicNameExist, KillDatabaseConnections and the rename path. The attach,
        /// manage and backup methods get their own string from
        /// LocalDbConnectionBuilder.GetLocalDbConnectionString instead.
        /// </summary>
        private string mConnectionString;

        /// <summary>
        /// A null argument falls back to the builder's default connection string.
        /// </summary>
        public LocalDbPreAttachHelper(string connectionString = null)
        {

            mConnectionString = connectionString ?? (LocalDbConnectionBuilder.GetLocalDbConnectionString());

        }

        /// <summary>
        /// Doubles every closing bracket so the name can sit inside [ ]. For example, img]db
        /// becomes [img]]db]. Null stays null.
        /// </summary>
        private static string EscapeIdentifier(string name)
        {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside an N'...' literal. For example, it's
        /// becomes 'it''s'. Null stays null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Returns false for a null or empty path. An exception from File.Exists is written to the
        /// console, and the result stays false.
        /// </summary>
        private bool CheckSqlDbFileExist(string dbFilePath)
        {
            bool result = false;

            if (string.IsNullOrEmpty(dbFilePath))
            {
                return false;
            }

            try
            {
                if (System.IO.File.Exists(dbFilePath))
                {
                    result = true;
                }
                else
                {
                    result = false;

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred, checking for file: " + ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Matches by name in sys.databases. ExecuteScalar returns null when no row matches, which
        /// gives false. Connection or query errors are logged and also give false.
        /// </summary>
        private bool CheckDbLogicNameExist(string databaseName)
        {
            bool result = false;

            // Query to check if the database exists
            string query = "SELECT database_id FROM sys.databases WHERE Name = @DatabaseName";

            try
            {
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.CommandTimeout = 60;
                        command.Parameters.AddWithValue("@DatabaseName", databaseName);

                        var dbId = command.ExecuteScalar();
                        if (dbId != null)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred, checking database name: " + ex.Message);
            }

            return result;
        }




        /// <summary>
        /// Result is true when the registered path already equals dbFilePath, or when the
        /// detach/reattach or fresh attach succeeds. Exceptions from opening the connection or from
        /// the existence query are not caught here and reach the caller.
        /// </summary>
        public bool DoAttachToDatabase(string dbName, string dbFilePath)
        {
            string connectionString = LocalDbConnectionBuilder.GetLocalDbConnectionString();
            bool result = false;
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                string existingFilePath;
                if (DatabaseExists(dbName, out existingFilePath, connection))
                {
                    // The comparison ignores case, so "D:\IMG\A.MDF" and "d:\img\a.mdf" count as
                    // equal and nothing is reattached.
                    if (!string.Equals(existingFilePath, dbFilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        // A different path means detach, then attach at dbFilePath. If the detach
                        // fails, the attach is not attempted.
                        result = DoUpdateDatabaseLocation(dbName, dbFilePath, connection);
                    }
                    else
                    {
                        result = true;
                    }
                }
                else
                {
                    // No file row exists for the name, so the files at dbFilePath are attached
                    // under dbName.
                    result = DoAttachDatabase(dbName, dbFilePath, connection);
                }
            }

            return result;
        }



        /// <summary>
        /// Same decision path as DoAttachToDatabase, but returns nothing. DetachDatabase throws on
        /// failure, while AttachDatabase only logs its errors.
        /// </summary>
        public void ManageDatabase(string dbName, string dbFilePath)
        {
            string connectionString = LocalDbConnectionBuilder.GetLocalDbConnectionString();
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                string existingFilePath;
                if (DatabaseExists(dbName, out existingFilePath, connection))
                {
                    if (!string.Equals(existingFilePath, dbFilePath, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateDatabaseLocation(dbName, dbFilePath, connection);
                    }
                    else
                    {
                        Console.WriteLine("Database exists and physical file location matches.");
                    }
                }
                else
                {
                    AttachDatabase(dbName, dbFilePath, connection);
                }
            }
        }

        /// <summary>
        /// Finds file rows through db_name(database_id). It returns the physical_name of one row
        /// (TOP 1 with no ORDER BY) and true, or null and false when the name has no files. SQL
        /// errors propagate to the caller.
        /// </summary>
        private bool DatabaseExists(string dbName, out string existingFilePath, SqlConnection connection)
        {
            const string dbCheck = @"SELECT TOP 1 physical_name FROM sys.master_files WHERE db_name(database_id) = @DbName";

            using (var command = new SqlCommand(dbCheck, connection))
            {
                command.CommandTimeout = 60;
                command.Parameters.AddWithValue("@DbName", dbName);
                var result = command.ExecuteScalar();
                if (result != null)
                {
                    existingFilePath = result.ToString();
                    return true;
                }
            }
            existingFilePath = null;
            return false;
        }

        /// <summary>
        /// Runs sp_detach_db on the caller's open connection. Failures throw; success is written to
        /// the console.
        /// </summary>
        private void DetachDatabase(string dbName, SqlConnection connection)
        {
            const string detachQuery = @"EXEC sp_detach_db @dbname = @DbName";

            using (var command = new SqlCommand(detachQuery, connection))
            {
                command.CommandTimeout = 60;
                command.Parameters.AddWithValue("@DbName", dbName);
                command.ExecuteNonQuery();
                Console.WriteLine("Database " + dbName + " detached.");
            }
        }


        /// <summary>
        /// Same detach as DetachDatabase, but every exception is swallowed and reported as false.
        /// </summary>
        private bool DoDetachDatabase(string dbName, SqlConnection connection)
        {
            bool result = false;

            try
            {
                const string detachQuery = @"EXEC sp_detach_db @dbname = @DbName";

                using (var command = new SqlCommand(detachQuery, connection))
                {
                    command.CommandTimeout = 60;
                    command.Parameters.AddWithValue("@DbName", dbName);
                    command.ExecuteNonQuery();
                    result = true;
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }




        /// <summary>
        /// Invalid arguments throw before the try block. Failures of the attach itself are only
        /// written to the console, so the caller cannot see them.
        /// </summary>
        private void AttachDatabase(string databaseName, string dbFilePath, SqlConnection connection)
        {

            if (string.IsNullOrEmpty(databaseName) || string.IsNullOrEmpty(dbFilePath))
            {
                throw new ArgumentException("Database name and file path cannot be null or empty.");
            }

            // Sanitize the database name
            var logicalDbName = databaseName;
            // The database keeps its given name, while the logical file names use the sanitized
            // form. For example, name N gives logical names
            // HelperUtil.SanitizeStringWithNoSpace(N) plus "_data" and "_log".
            var sanitizedDbName = HelperUtil.SanitizeStringWithNoSpace(databaseName);
            var logicalDataFileName = sanitizedDbName + "_data";
            var logicalLogFileName = sanitizedDbName + "_log";
            // The log file path comes from DbPathCheck, based on the data file path. Both files
            // must be present for the attach to succeed.
            var logFilePath = DbPathCheck.GetLogFilePathFromDataFilePath(dbFilePath);

            try
            {
                // Ensure the connection is open
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    // Reopens the connection if a caller passes one that is not open.
                    connection.Open();
                }

                // Execute the attach database command
                using (SqlCommand command = new SqlCommand($@"
                    CREATE DATABASE [{EscapeIdentifier(logicalDbName)}]
                    ON 
                    (
                        NAME = N'{EscapeLiteral(logicalDataFileName)}',
                        FILENAME = N'{EscapeLiteral(dbFilePath)}'
                    ),
                    (
                        NAME = N'{EscapeLiteral(logicalLogFileName)}',
                        FILENAME = N'{EscapeLiteral(logFilePath)}'
                    )
                    FOR ATTACH;", connection))
                {
                    // CREATE DATABASE ... FOR ATTACH registers the existing data and log files
                    // under the new name. The statement can wait up to 60 seconds.
                    command.CommandTimeout = 60;
                    command.ExecuteNonQuery();
                    Console.WriteLine($"Database '{databaseName}' attached successfully with logical data file name '{logicalDataFileName}' and logical log file name '{logicalLogFileName}'.");
                }

            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so ManageDatabase continues as if the attach
                // succeeded.
                Console.WriteLine($"An error occurred while attaching the database: " + ex.Message);

            }
        }

        /// <summary>
        /// Sends the same attach statement as AttachDatabase, but returns true only after
        /// ExecuteNonQuery completes. Empty arguments still throw an ArgumentException to the
        /// caller.
        /// </summary>
        private bool DoAttachDatabase(string databaseName, string dbFilePath, SqlConnection connection)
        {
            bool result = false;

            if (string.IsNullOrEmpty(databaseName) || string.IsNullOrEmpty(dbFilePath))
            {
                throw new ArgumentException("Database name and file path cannot be null or empty.");
            }

            // Sanitize the database name
            var logicalDbName = databaseName;
            var sanitizedDbName = HelperUtil.SanitizeStringWithNoSpace(databaseName);
            var logicalDataFileName = sanitizedDbName + "_data";
            var logicalLogFileName = sanitizedDbName + "_log";
            var logFilePath = DbPathCheck.GetLogFilePathFromDataFilePath(dbFilePath);

            try
            {
                // Ensure the connection is open
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    connection.Open();
                }

                // Execute the attach database command
                using (SqlCommand command = new SqlCommand($@"
                    CREATE DATABASE [{EscapeIdentifier(logicalDbName)}]
                    ON 
                    (
                        NAME = N'{EscapeLiteral(logicalDataFileName)}',
                        FILENAME = N'{EscapeLiteral(dbFilePath)}'
                    ),
                    (
                        NAME = N'{EscapeLiteral(logicalLogFileName)}',
                        FILENAME = N'{EscapeLiteral(logFilePath)}'
                    )
                    FOR ATTACH;", connection))
                {
                    command.CommandTimeout = 60;
                    command.ExecuteNonQuery();
                    result = true;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred while attaching the database: " + ex.Message);
                // Any attach failure becomes false after the message is logged.
                result = false;
            }

            return result;
        }

        /// <summary>
        /// If DetachDatabase throws, the exception leaves this method and the attach is skipped.
        /// </summary>
        private void UpdateDatabaseLocation(string dbName, string dbFilePath, SqlConnection connection)
        {
            DetachDatabase(dbName, connection);
            AttachDatabase(dbName, dbFilePath, connection);
        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so the attach runs only after a successful detach. If the
        /// detach succeeds but the attach fails, the database stays detached and the result is
        /// false.
        /// </summary>
        private bool DoUpdateDatabaseLocation(string dbName, string dbFilePath, SqlConnection connection)
        {
            return DoDetachDatabase(dbName, connection) && DoAttachDatabase(dbName, dbFilePath, connection);
        }



        /// <summary>
        /// Validates the arguments, writes a full backup next to the data file, and rethrows any
        /// failure after logging it.
        /// </summary>
        public void BackupDatabase(string databaseName, string dataFilePath)
        {

            // Fetched before the checks and validated last, so argument errors on the name or path
            // are reported first.
            string connectionString = LocalDbConnectionBuilder.GetLocalDbConnectionString();
            if (string.IsNullOrEmpty(databaseName))
            {
                throw new ArgumentException("Database name cannot be null or empty.", nameof(databaseName));
            }

            if (string.IsNullOrEmpty(dataFilePath))
            {
                throw new ArgumentException("Data file path cannot be null or empty.", nameof(dataFilePath));
            }

            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));
            }


            // Determine the directory and file name for the backup
            string directory = System.IO.Path.GetDirectoryName(dataFilePath);
            string fileName = System.IO.Path.GetFileNameWithoutExtension(dataFilePath);
            // Builds the backup name from the data file's base name and the local date. For
            // example, D:\Images\phidbdata.mdf gives D:\Images\phidbdata_yyyy_MM_dd.bak. A second
            // backup on the same day targets the same file, and WITH FORMAT writes a new media
            // header over it.
            string backupFileName = $"{fileName}_{DateTime.Now:yyyy_MM_dd}.bak";
            string backupFilePath = System.IO.Path.Combine(directory, backupFileName);

            // TO DISK takes the path as a parameter. The database name has to be spliced into the
            // text, escaped once as an identifier and once as a literal.
            string backupCommandText = $@"
            BACKUP DATABASE [{EscapeIdentifier(databaseName)}]
            TO DISK = @BackupFilePath
            WITH FORMAT,
            MEDIANAME = 'DbBackup',
            NAME = 'Full Backup of {EscapeLiteral(databaseName)}';";



            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(backupCommandText, connection))
                    {
                        command.CommandTimeout = 60;
                        command.Parameters.AddWithValue("@BackupFilePath", backupFilePath);

                        command.ExecuteNonQuery();
                        Console.WriteLine($"Backup of database '{databaseName}' completed successfully to '{backupFilePath}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred while backing up the database: " + ex.Message);
                // Rethrows the original exception after logging, keeping its stack trace.
                throw;
            }
        }




        /// <summary>
        /// Collects every session attached to the database from sys.dm_exec_sessions, then issues
        /// KILL for each one. An unknown name makes DB_ID return NULL, so no sessions are found and
        /// the result is true.
        /// </summary>
        public bool KillDatabaseConnections(string databaseName)
        {


            try
            {
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();

                    string getSessionQuery = @"
                    SELECT session_id
                    FROM sys.dm_exec_sessions
                    WHERE database_id = DB_ID(@DatabaseName);";

                    // Session ids are gathered first so the reader is closed before KILL runs on
                    // the same connection. A SqlConnection without MARS cannot run a second
                    // command while a reader is open.
                    List<int> sessionIds = new List<int>();

                    using (SqlCommand command = new SqlCommand(getSessionQuery, connection))
                    {
                        command.CommandTimeout = 60;
                        command.Parameters.AddWithValue("@DatabaseName", databaseName);

                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                sessionIds.Add(Convert.ToInt32(reader["session_id"]));
                            }
                        }
                    }

                    foreach (int sessionId in sessionIds)
                    {
                        // KILL does not accept a parameter, so the integer id is interpolated into
                        // the text.
                        using (SqlCommand killCommand = new SqlCommand($"KILL {sessionId};", connection))
                        {
                            killCommand.CommandTimeout = 60;
                            try
                            {
                                killCommand.ExecuteNonQuery();
                            }
                            catch (SqlException ex)
                            {
                                Console.WriteLine($"Error killing session {sessionId}: {ex.Message}");
                                // The first failed KILL ends the loop and returns false; later
                                // sessions are left connected.
                                return false;
                            }
                        }
                    }
                    // True also covers the case where no session was found.
                    return true;
                }

            }
            catch
            {
                Console.WriteLine("Did not managed to disconnect all session to database");
                return false;
            }


        }



        /// <summary>
        /// Renames a database by moving it to single-user mode, detaching it, reattaching the same
        /// files under the new name and new logical names, and then restoring multi-user mode. Each
        /// step uses a fresh connection. On failure, the catch block reattaches the files under the
        /// old name if they were detached, and then restores multi-user mode on the old name.
        /// </summary>
        private bool DoRenameDatabaseAndLogicalFiles(string oldDatabaseName, string newDatabaseName, string newLogicalDataFileName, string newLogicalLogFileName, string dataFilePath, string logFilePath)
        {
            // True only between a successful detach and a successful reattach, so the catch block
            // knows whether the files must be attached again under the old name.
            bool detached = false;
            try
            {
                // Set the database to single user mode
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    // ROLLBACK IMMEDIATE rolls back the open transactions of other connections and
                    // disconnects them, so the detach that follows can take the database.
                    using (SqlCommand command = new SqlCommand($"ALTER DATABASE [{EscapeIdentifier(oldDatabaseName)}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;", connection))
                    {
                        command.CommandTimeout = 60;
                        command.ExecuteNonQuery();
                    }
                }

                // Detach the database
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    // @skipchecks = 'true' tells sp_detach_db to skip UPDATE STATISTICS before
                    // detaching.
                    using (SqlCommand command = new SqlCommand("EXEC sp_detach_db @dbname = @DbName, @skipchecks = 'true';", connection))
                    {
                        command.CommandTimeout = 60;
                        command.Parameters.AddWithValue("@DbName", oldDatabaseName);
                        command.ExecuteNonQuery();
                        detached = true;
                    }
                }

                // Attach the database with the new name and logical file names
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    // ON PRIMARY and LOG ON assign the new logical names to the existing data and
                    // log files.
                    using (SqlCommand command = new SqlCommand($@"
                        CREATE DATABASE [{EscapeIdentifier(newDatabaseName)}]
                        ON PRIMARY
                        (
                            NAME = N'{EscapeLiteral(newLogicalDataFileName)}',
                            FILENAME = N'{EscapeLiteral(dataFilePath)}'
                        )
                        LOG ON
                        (
                            NAME = N'{EscapeLiteral(newLogicalLogFileName)}',
                            FILENAME = N'{EscapeLiteral(logFilePath)}'
                        )
                        FOR ATTACH;", connection))
                    {
                        command.CommandTimeout = 60;
                        command.ExecuteNonQuery();
                        // The files are attached again, so a failure after this point does not
                        // trigger the reattach under the old name.
                        detached = false;
                    }
                }

                // Set the new database to multi-user mode
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    // Lifts the single-user restriction, which carries over to the database under
                    // its new name.
                    using (SqlCommand command = new SqlCommand($"ALTER DATABASE [{EscapeIdentifier(newDatabaseName)}] SET MULTI_USER;", connection))
                    {
                        command.CommandTimeout = 60;

                        command.ExecuteNonQuery();
                    }
                }


                Console.WriteLine("Database renamed and reattached successfully.");
                return true;
            }
            catch
            {
                // The recovery attach gives only file paths, so the logical names are read from
                // the files. An exception thrown during recovery leaves this method, and
                // RenameDatabaseAndLogicalFiles turns it into false.
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    if (detached)
                    {
                        using (SqlCommand attachCommand = new SqlCommand($@"
                            CREATE DATABASE [{EscapeIdentifier(oldDatabaseName)}]
                            ON (FILENAME = N'{EscapeLiteral(dataFilePath)}'),
                            (FILENAME = N'{EscapeLiteral(logFilePath)}')
                            FOR ATTACH;", connection))
                        {
                            attachCommand.CommandTimeout = 60;
                            attachCommand.ExecuteNonQuery();
                        }
                    }
                    using (SqlCommand command = new SqlCommand($"ALTER DATABASE [{EscapeIdentifier(oldDatabaseName)}] SET MULTI_USER;", connection))
                    {
                        command.CommandTimeout = 60;

                        command.ExecuteNonQuery();
                    }
                }
            }
            // Reached only after the recovery block finishes without throwing.
            return false;

        }



        /// <summary>
        /// Derives the new logical file names and fixed file paths, runs the rename, and reduces
        /// every outcome, including exceptions thrown during recovery, to a bool.
        /// </summary>
        public bool RenameDatabaseAndLogicalFiles(string oldDbName, string newDbName, string dbPath)
        {
            string oldDatabaseName = oldDbName;
            string newDatabaseName = newDbName;
            // The new logical names come from HelperUtil.SanitizeStringWithNoSpace applied to the
            // new name, followed by "_data" and "_log".
            var sanitizeDbName = HelperUtil.SanitizeStringWithNoSpace(newDatabaseName);

            string newLogicalDataFileName = sanitizeDbName + "_data";
            string newLogicalLogFileName = sanitizeDbName + "_log";

            // Specify paths for data and log files
            string dataFilePath = dbPath + @"\phidbdata.mdf";
            // The file names are fixed. For example, dbPath D:\Images gives
            // D:\Images\phidbdata.mdf and D:\Images\phidbdata.ldf. A dbPath that ends in a
            // backslash produces a doubled separator.
            string logFilePath = dbPath + @"\phidbdata.ldf";


            try
            {
                if (DoRenameDatabaseAndLogicalFiles(oldDatabaseName, newDatabaseName, newLogicalDataFileName, newLogicalLogFileName, dataFilePath, logFilePath))
                {
                    Console.WriteLine("Rename and reattach completed successfully.");
                    return true;
                }
                else
                {
                    Console.WriteLine("Rename and reattach failed.");
                    return false;
                }
            }
            catch
            {
                // Reached when the recovery block inside the rename throws.
                Console.WriteLine("Did not managed to rename database");
                return false;
            }





        }




    }
}
