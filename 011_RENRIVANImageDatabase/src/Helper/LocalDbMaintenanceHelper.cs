/*
 * Detaches, copies, reattaches and repairs LocalDB databases through raw T-SQL on short-lived
 * connections. The static entry points each build an instance with the default connection string
 * and call private steps in a fixed order. That order is single-user mode, detach, a copy of the
 * folder's "Database" subfolder, then CREATE DATABASE ... FOR ATTACH from phidbdata.mdf and
 * phidbdata.ldf at the target. Most steps log failures to the console and carry on, so the boolean
 * results come from the copy and attach steps, not from the detach. Repair runs DBCC CHECKDB and,
 * when that fails, REPAIR_REBUILD in single-user mode, switching back to multi-user afterwards.
 */
using RENRIVAN.Common;
using System;
using System.Data.SqlClient;
using System.IO;

namespace RENRIVAN.ImageDatabase.Helper
{
    public class LocalDbMaintenanceHelper
    {
        private readonly string mConnectionString; // Base connection string without dynamic segments

        /// <summary>
        /// Moves the database to dPath. After the detach, sPath\Database is copied to
        /// dPath\Database and the database is attached from the copy, so on success it runs from
        /// the new location. Returns true only if both the copy and the attach succeed.
        /// </summary>
        public static bool DoCopyDatabase(string dbName, string sPath, string dPath)
        {
            LocalDbMaintenanceHelper dbMaintenanceHelper = new LocalDbMaintenanceHelper();
            // Detach the database from the source path
            return dbMaintenanceHelper.DetachAndCopyDatabase(dbName, sPath, dPath);
        }

        /// <summary>
        /// Detaches the database and attaches it again from sourcePath\Database\phidbdata.mdf. The
        /// data file and the log file are given to the attach.
        /// </summary>
        public static bool CopyBackDatabase(string databaseName, string sourcePath)
        {
            bool result = false;
            LocalDbMaintenanceHelper dbMaintenanceHelper = new LocalDbMaintenanceHelper();
            try
            {
                // Errors from single-user mode and from the detach are mostly logged inside those
                // steps, so the attach below is still tried; the returned value is the attach's
                // alone.
                dbMaintenanceHelper.SetDatabaseOffline(databaseName);
                dbMaintenanceHelper.DetachDatabase(databaseName);
                result = dbMaintenanceHelper.ReAttachDatabase(databaseName, Path.Combine(sourcePath, "Database\\phidbdata.mdf"), Path.Combine(sourcePath, "Database\\phidbdata.ldf"));

            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while detach and retach the database: " + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// A null argument selects the default LocalDB connection string; every static entry point
        /// here passes none.
        /// </summary>
        public LocalDbMaintenanceHelper(string connectionString = null)
        {
            mConnectionString = connectionString ?? LocalDbConnectionBuilder.GetLocalDbConnectionString();
        }

        /// <summary>
        /// A null or empty name throws ArgumentException out of this call, since the check in
        /// DoRepairDatabase sits before its try.
        /// </summary>
        public static bool RepairDatabase(string dbName)
        {
            LocalDbMaintenanceHelper dbMaintenanceHelper = new LocalDbMaintenanceHelper();
            return dbMaintenanceHelper.DoRepairDatabase(dbName);
        }

        /// <summary>
        /// Static counterpart of the async lookup. The pattern, the folder with LIKE wildcards
        /// escaped and a trailing "\%", is built in C# rather than in SQL, so only files below the
        /// folder match, and the case-insensitive match returns the first matching database.
        /// </summary>
        public static (bool DatabaseExists, string DatabaseName) DatabaseExistsInLocation(string directoryPath)
        {
            // Being static, the method reads the default LocalDB connection string itself; the
            // local only shares the field's name.
            string mConnectionString = LocalDbConnectionBuilder.GetLocalDbConnectionString();
            string databaseName = null;
            string query = @"
            SELECT 
                d.name AS DatabaseName
            FROM 
                sys.master_files mf
            JOIN 
                sys.databases d ON d.database_id = mf.database_id
            WHERE 
                LOWER(mf.physical_name) LIKE LOWER(@DirectoryPath);";

            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                // Example: "C:\Data\Study_1\" becomes "C:\Data\Study[_]1\%", which matches files
                // under that folder but not a file named exactly by the path.
                command.Parameters.AddWithValue("@DirectoryPath", directoryPath.TrimEnd('\\', '/').Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "\\%");
                command.CommandTimeout = 60;

                try
                {
                    connection.Open();
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read; when several databases match, the query does
                        // not order which name comes back.
                        if (reader.Read())
                        {
                            databaseName = reader["DatabaseName"].ToString();
                            return (true, databaseName);
                        }
                        
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the async lookup in the delete helper, failures are logged and turned
                    // into (false, null), so a caller sees an error the same way as no match.
                    Console.WriteLine("An error occurred while checking the database: " + ex.Message);
                }
            }
            return (false, databaseName);
        }

        /// <summary>
        /// Returns true when the check passes or REPAIR_REBUILD succeeds, and false when the repair
        /// fails or any step throws. All statements share one open connection.
        /// </summary>
        private bool DoRepairDatabase(string databaseName)
        {
            if (string.IsNullOrEmpty(databaseName))
                throw new ArgumentException("Database name cannot be null or empty.", nameof(databaseName));
            bool errorsFound = false;

            // Standard check
            try
            {
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand($"DBCC CHECKDB('{databaseName.Replace("'", "''")}')", connection))
                    {
                        command.CommandTimeout = 100;
                        try
                        {
                            // Any exception from the check, a timeout included, is treated as
                            // issues found and leads to the repair path; the 100-second timeout
                            // applies only to this check.
                            command.ExecuteNonQuery();
                            Console.WriteLine("DBCC CHECKDB completed successfully. No repair needed.");
                            return true;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("DBCC CHECKDB found issues: " + ex.Message);
                            errorsFound = true;
                        }
                    }

                    if (errorsFound)
                    {
                        // Set the database to single user mode
                        using (SqlCommand command = new SqlCommand($"ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", connection))
                        {
                            // The repair options of DBCC CHECKDB need the database in single-user
                            // mode. This command uses the default timeout, and if it throws, the
                            // outer catch returns false with no repair tried.
                            command.ExecuteNonQuery();
                        }

                        // The database returns to multi-user mode whether or not the repair
                        // succeeds.
                        bool repaired = RepairDatabaseWithCommand(connection, databaseName, "REPAIR_REBUILD");

                        // Set the database back to multi-user mode
                        using (SqlCommand command = new SqlCommand($"ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET MULTI_USER", connection))
                        {
                            // If switching back throws, the outer catch logs it and returns false
                            // even when the repair succeeded.
                            command.ExecuteNonQuery();
                        }
                        if (!repaired)
                            return false;
                        Console.WriteLine("Database repair completed.");
                        return true;
                    }
                }
            }
            catch
            {
                Console.WriteLine("Database did not repaired.");
            }
            return false;

        }

        /// <summary>
        /// repairOption goes into the SQL text as is, so it must be a CHECKDB repair keyword such
        /// as the REPAIR_REBUILD passed here. Any exception is logged and becomes false. The
        /// 120-second timeout gives the repair longer than the 100-second check.
        /// </summary>
        private bool RepairDatabaseWithCommand(SqlConnection connection, string databaseName, string repairOption)
        {
            try
            {
                using (var command = new SqlCommand($"DBCC CHECKDB('{databaseName.Replace("'", "''")}', {repairOption})", connection))
                {
                    command.CommandTimeout = 120;
                    command.ExecuteNonQuery();
                    Console.WriteLine($"Database repair with {repairOption} completed successfully.");
                    return true;
                }
            }
            catch
            {
                Console.WriteLine($"Did not Repaired with {repairOption} option");
                return false;
            }
            
        }


        /// <summary>
        /// Looks up the server process ids attached to the database in master.dbo.sysprocesses and
        /// sends KILL for each, then clears this process's pooled connections. Errors are logged,
        /// not thrown, and an error skips the pool clearing.
        /// </summary>
        private void EnsureNoActiveConnections(string databaseName)
        {
            try
            {
                // Close all connections to the database
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(@"SELECT spid 
                                    FROM master.dbo.sysprocesses 
                                    WHERE dbid = DB_ID(@dbname)", connection))
                    {
                        command.CommandTimeout = 120;
                        command.Parameters.AddWithValue("@dbname", databaseName);
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                int spid = reader.GetInt32(0);
                                using (SqlCommand killCmd = new SqlCommand($"KILL {spid}", connection))
                                {
                                    killCmd.CommandTimeout = 60;
                                    killCmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }

                // Clear connection pools to ensure no hanging connections
                SqlConnection.ClearAllPools();
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while closing all connection: " + ex.Message);
            }
            
        }

        /// <summary>
        /// The statement sent puts the database into single-user mode with ROLLBACK IMMEDIATE,
        /// disconnecting other sessions ahead of the detach. An empty name throws before the try,
        /// and only SqlException is caught, so other errors reach the caller.
        /// </summary>
        private void SetDatabaseOffline(string databaseName)
        {
            if (string.IsNullOrEmpty(databaseName))
                throw new ArgumentException("Database name cannot be null or empty.", nameof(databaseName));

            // Use square brackets to escape database names
            string escapedDatabaseName = $"[{databaseName.Replace("]", "]]")}]";

            try
            {
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    // Set the database to single user mode to prevent new connections
                    string singleUserCommandText = $"ALTER DATABASE {escapedDatabaseName} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;";

                    using (SqlCommand command = new SqlCommand(singleUserCommandText, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                Console.WriteLine("An error occurred while setting the database to offline: " + ex.Message);
            }

        }

        /// <summary>
        /// Unlike SetDatabaseOffline, the empty-name check sits inside the try, so an empty name is
        /// only logged. Any detach failure is logged and not reported, and callers go on to copy
        /// and attach.
        /// </summary>
        private void DetachDatabase(string databaseName)
        {
            try
            {
                if (string.IsNullOrEmpty(databaseName))
                    throw new ArgumentException("Database name cannot be null or empty.", nameof(databaseName));

                // Use square brackets to escape database names
                string escapedDatabaseName = $"[{databaseName.Replace("]", "]]")}]";

                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();

                    using (SqlCommand detachCommand = new SqlCommand($"EXEC sp_detach_db @dbname = {escapedDatabaseName};", connection))
                    {
                        detachCommand.CommandTimeout = 60;
                        detachCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while attempting to detach the database: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the two files with overwrite; if the data file copy fails, the log file is not
        /// copied and the error is only logged.
        /// </summary>
        private void CopyDatabaseFiles(string sourceMdfPath, string sourceLdfPath, string destMdfPath, string destLdfPath)
        {
            // Copy the .mdf and .ldf files to the new location
            try
            {
                File.Copy(sourceMdfPath, destMdfPath, true);
                File.Copy(sourceLdfPath, destLdfPath, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while attempting to the database files: " + ex.Message);
            }           
        }

        /// <summary>
        /// Copies sourcePath\Database to destPath\Database; e.g. "C:\A" and "C:\B" copy
        /// "C:\A\Database" into "C:\B\Database". The result is HelperUtil.CopyDirectory's, and an
        /// exception becomes false.
        /// </summary>
        private bool CopyDatabaseDirectory(string sourcePath, string destPath)
        {
            // Copy the "Database" directory to the new location
            try
            {
                string sourceDatabasePath = Path.Combine(sourcePath, "Database");
                string destDatabasePath = Path.Combine(destPath, "Database");
                return HelperUtil.CopyDirectory(sourceDatabasePath, destDatabasePath);
            }
            catch
            {
                Console.WriteLine("An error occurred while attempting to copy database files");
                return false;
            }                       
        }    
        
        /// <summary>
        /// Runs the single-user step and the detach; no file is copied here, and errors inside
        /// those steps are logged by them.
        /// </summary>
        private void DetachAndCopyDatabase(string databaseName, string sourceMdfPath, string sourceLdfPath, string destMdfPath, string destLdfPath)
        {
            try
            {
                // Set the database to offline mode
                SetDatabaseOffline(databaseName);

                // Detach the database
                DetachDatabase(databaseName);

                Console.WriteLine("Database detached and files copied successfully.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred during detach and copy of database: " + ex.Message);
            }
        }

        /// <summary>
        /// The detach comes before the copy because an attached database holds its files open.
        /// </summary>
        private bool DetachAndCopyDatabase(string databaseName, string sourcePath, string destPath)
        {
            bool result = false;
            try
            {
                // Set the database to offline mode
                SetDatabaseOffline(databaseName);

                // Detach the database
                DetachDatabase(databaseName);

                // Copy the database files
                var copyResult = CopyDatabaseDirectory(sourcePath, destPath);
                // When the copy fails, no attach is tried and false is returned, leaving the
                // database detached.
                if (copyResult)
                {
                    // Re-attach the database
                    if (ReAttachDatabase(databaseName, Path.Combine(destPath, "Database\\phidbdata.mdf"), Path.Combine(destPath, "Database\\phidbdata.ldf")))
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while preparing to copy the database: " + ex.Message);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Attaches the primary data file and the log file, using FOR ATTACH. The logical file names here are
        /// built for the log message and are not checked against the names stored in the file.
        /// Names, file paths and the logical name are escaped for brackets and quotes.
        /// </summary>
        private bool ReAttachDatabase(string databaseName, string dbFilePath, string logFilePath)
        {
            bool result = false;
            // A null or empty name or data path throws before the try, so the exception reaches
            // the caller, whose own catch turns it into false.
            if (string.IsNullOrEmpty(databaseName) || string.IsNullOrEmpty(dbFilePath))
            {
                throw new ArgumentException("Database name and file path cannot be null or empty.");
            }

            // Sanitize and construct logical names based on the database name or another naming convention
            string sanitizedDatabaseName = HelperUtil.SanitizeStringWithNoSpace(databaseName);
            string logicalDataFileName2 = sanitizedDatabaseName + "_data";
            string logicalLogFileName2 = sanitizedDatabaseName + "_log";
            try
            {
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    // Only the data file gets a NAME, and the log entry gives just FILENAME; FOR
                    // ATTACH opens the existing files rather than creating new ones. Quotes are
                    // doubled, so a path such as C:\O'Data is written as N'C:\O''Data'.
                    using (SqlCommand attachCommand = new SqlCommand($@"
                        CREATE DATABASE [{databaseName.Replace("]", "]]")}]
                        ON PRIMARY
                        (
                            NAME = N'{logicalDataFileName2.Replace("'", "''")}',
                            FILENAME = N'{dbFilePath.Replace("'", "''")}'
                        )
                        LOG ON
                        (
                            FILENAME = N'{logFilePath.Replace("'", "''")}'
                        )
                        FOR ATTACH;", connection))
                    {
                        attachCommand.CommandTimeout = 60;
                        attachCommand.ExecuteNonQuery();
                        Console.WriteLine($"Database '{databaseName}' attached successfully with logical data file name '{logicalDataFileName2}' and logical log file name '{logicalLogFileName2}'.");
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred while re-attaching the database: " + ex.Message);
                result = false;
            }
            return result;
        }
    }
}
