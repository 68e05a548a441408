using System;
using System.IO;
using System.Data.SqlClient;

namespace RENRIVAN.ImageDatabase.Helper
{
    /// <summary>
    /// Provides functionality to copy a file-based (MDF/LDF) database 
    /// alongside other ADS files into a new folder. Usually happens when user 
    /// selects alternate file path for maintaining this ADS file. This is 
    /// where we may be given a file different than %localappdata%.
    /// </summary>
    public class AdsDatabaseMoveHelper
    {
        private readonly string mConnectionString;

        /// <summary>
        /// Initializes a new instance of the AdsDatabaseMoveHelper class.
        /// </summary>
        /// <param name="connectionString">Optional custom connection string. If not provided,
        /// the helper uses LocalDbConnectionBuilder to get test connection.</param>
        public AdsDatabaseMoveHelper(string connectionString = null)
        {
            // With no string given, this falls back to a server-level connection with no database
            // file attached; the master-level queries below need only that.
            mConnectionString = connectionString ?? LocalDbConnectionBuilder.GetLocalDbConnectionString();
        }

        // Attempts to fetch an attached database name from the metadata
        // using a give file-path.
        //
        private bool TryGetDatabaseNameFromFilePath(string filePath, out string databaseName)
        {
            // Returns true even when no row matches, with databaseName left null; false means only
            // that the query itself failed.
            databaseName = null;
            try
            {
                using (SqlConnection conn = new SqlConnection(mConnectionString))
                {
                    conn.Open();
                    // The match is an exact string comparison against the stored physical path, so
                    // a path spelled differently from the one SQL Server recorded finds nothing.
                    using (SqlCommand cmd = new SqlCommand("SELECT DB_NAME(database_id) AS DatabaseName FROM sys.master_files WHERE physical_name = @FilePath", conn))
                    {
                        cmd.CommandTimeout = 60;
                        cmd.Parameters.AddWithValue("@FilePath", filePath);
                        object result = cmd.ExecuteScalar();
                        if (result != null)
                        {
                            databaseName = result.ToString();
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void ResetSingleUser(string databaseName)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(mConnectionString))
                {
                    conn.Open();
                    // Doubling ']' keeps a name containing that character from ending the
                    // bracketed identifier early.
                    string quotedName = (databaseName ?? string.Empty).Replace("]", "]]");
                    using (SqlCommand cmd = new SqlCommand($"ALTER DATABASE [{quotedName}] SET MULTI_USER", conn))
                    {
                        cmd.CommandTimeout = 60;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                // Intentionally ignored
            }
        }

        private void SetToSingleUser(string databaseName)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(mConnectionString))
                {
                    conn.Open();
                    string quotedName = (databaseName ?? string.Empty).Replace("]", "]]");
                    // WITH ROLLBACK IMMEDIATE rolls back other sessions' open transactions, so
                    // nothing else holds the database when it is detached.
                    using (SqlCommand cmd = new SqlCommand($"ALTER DATABASE [{quotedName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", conn))
                    {
                        cmd.CommandTimeout = 60;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
                // Intentionally ignored
            }
        }

        // Detach the given database
        private bool DetachDatabase(string databaseName)
        {
            bool success = false;

            try
            {
                // Failures here are swallowed; a later detach failure is still caught below.
                SetToSingleUser(databaseName);

                using (SqlConnection conn = new SqlConnection(mConnectionString))
                {
                    conn.Open();

                    using (SqlCommand cmd = new SqlCommand("EXEC sp_detach_db @DatabaseName", conn))
                    {
                        cmd.CommandTimeout = 60;
                        cmd.Parameters.AddWithValue("@DatabaseName", databaseName);
                        cmd.ExecuteNonQuery();
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error detaching database: {ex.Message}");
                // Undoes the single-user switch so the database stays usable after a failed
                // detach.
                ResetSingleUser(databaseName);
                // fall-thru, success = false.
            }

            return success;
        }

        // This copies an existing, detached database to a new location.
        private bool CopyDatabaseFiles(string sourceMdf, string sourceLdf, string destinationFolder)
        {
            try
            {
                // Copy the .mdf file
                string destinationMdf = Path.Combine(destinationFolder, Path.GetFileName(sourceMdf));
                File.Copy(sourceMdf, destinationMdf, true);

                // Copy the .ldf file
                string destinationLdf = Path.Combine(destinationFolder, Path.GetFileName(sourceLdf));
                // Throws if the .ldf is missing. The .mdf is already copied by then and is not
                // removed.
                File.Copy(sourceLdf, destinationLdf, true);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error copying database files: {ex.Message}");
                return false;
            }
        }

        // Reattach the database
        private bool AttachDatabase(string uniqDatabaseName, string mdfPath, string ldfPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(uniqDatabaseName) || string.IsNullOrWhiteSpace(mdfPath) || string.IsNullOrWhiteSpace(ldfPath))
                {
                    Console.WriteLine("Error: One or more database parameters are empty.");
                    return false;
                }

                // Reattach using SqlConnection
                using (SqlConnection conn = new SqlConnection(mConnectionString))
                {
                    conn.Open();
                    // Paths and names are placed in SQL literals, so quotes are doubled; ']' is
                    // doubled for the bracketed name.
                    mdfPath = mdfPath.Replace("'", "''");
                    ldfPath = ldfPath.Replace("'", "''");
                    string quotedName = uniqDatabaseName.Replace("]", "]]");
                    string literalName = uniqDatabaseName.Replace("'", "''");
                    using (SqlCommand cmd = new SqlCommand($@"
                        CREATE DATABASE [{quotedName}] ON 
                        (FILENAME = N'{mdfPath}', NAME = N'{literalName}_data'), 
                        (FILENAME = N'{ldfPath}', NAME = N'{literalName}_log')
                        FOR ATTACH", conn))
                    {
                        cmd.CommandTimeout = 60;
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error attaching database: {ex.Message}");
                return false;
            }
        }

        // Move the given database to another folder, as well as it's log.
        private bool MoveDatabase(string sourceMdf, string sourceLdf, string destinationFolder, string uniqueName)
        {
            // Starts empty so the log line in finally always has a value.
            string databaseName = string.Empty;

            try
            {
                // Look up the attached database name for the .mdf file
                //
                if (TryGetDatabaseNameFromFilePath(sourceMdf, out databaseName))
                {
                    if (!string.IsNullOrEmpty(databaseName))
                    {
                        // Detach
                        DetachDatabase(databaseName);
                    }
                    else
                    {
                        // If we can't find an attached name, use the one passed.
                        databaseName = uniqueName;
                    }
                }
                else
                {
                    // If we can't find an attached name, use the one passed.
                    databaseName = uniqueName;
                }

                // Copy the files 
                if (!CopyDatabaseFiles(sourceMdf, sourceLdf, destinationFolder))
                {
                    return false; // -------------------------------------> RETURN
                }

                // We don't actualy need to attach for this "move" to succeed, as 
                // we will always use attached file in connection strings.
                //
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unexpected Error during MoveDatabase: {ex.Message}");
                return false;
            }
            finally
            {
                Console.WriteLine($"Completed attempt to move database '{databaseName}' to '{destinationFolder}'.");
            }
        }

        // Method to check if all files from source directory have been copied successfully
        public bool ValidateCopy(string sourceDir, string destinationDir)
        {
            try
            {
                // Get all files and directories in the source and destination directories
                string[] sourceFiles = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
                string[] destinationFiles = Directory.GetFiles(destinationDir, "*", SearchOption.AllDirectories);

                string[] sourceDirs = Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories);
                string[] destinationDirs = Directory.GetDirectories(destinationDir, "*", SearchOption.AllDirectories);

                // Check if the count of files and directories is the same
                if (sourceFiles.Length != destinationFiles.Length || sourceDirs.Length != destinationDirs.Length)
                {
                    Console.WriteLine("Mismatch in number of files or directories between source and destination.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error validating copy: {ex.Message}");
                return false;
            }
        }

        // Method to copy an entire directory to a new folder
        public bool CopyDirectory(string sourceDir, string destinationDir)
        {
            try
            {
                // Create the destination directory if it doesn't exist
                Directory.CreateDirectory(destinationDir);

                // Loop through all the files in the source directory
                foreach (var file in Directory.GetFiles(sourceDir))
                {
                    string destFile = Path.Combine(destinationDir, Path.GetFileName(file));
                    string extfile = Path.GetExtension(file).ToLower();
                    // .ldf files are skipped here because ProcessDb copies each one with its .mdf.
                    // An .ldf with no matching .mdf is not copied.
                    if (extfile == ".mdf" || extfile == ".ldf")
                    {
                        try
                        {
                            // Handle directory creation
                            Directory.CreateDirectory(destinationDir);

                            // Handle database processing
                            if (extfile == ".mdf" && !ProcessDb(file, destinationDir))
                            {
                                // The first failure stops the whole copy, leaving a partly copied
                                // destination.
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Log the database-specific error
                            Console.WriteLine($"Error processing database file or creating directory: {ex.Message}");
                            return false;
                        }
                    }
                    else
                    {
                        // Handle copying other files
                        try
                        {
                            File.Copy(file, destFile, true);
                        }
                        catch (Exception ex)
                        {
                            // Log the file copying error with more context
                            Console.WriteLine($"Error copying file {file} to {destFile}: {ex.Message}");
                            return false;
                        }
                    }
                }

                // Copy subdirectories
                foreach (var subDir in Directory.GetDirectories(sourceDir))
                {
                    string destSubDir = Path.Combine(destinationDir, Path.GetFileName(subDir));
                    if (!CopyDirectory(subDir, destSubDir))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Log the outer-level directory copying error
                Console.WriteLine($"Error copying directory: {ex.Message}");
                return false;
            }
        }

        // Helper method to handle .mdf processing
        private bool ProcessDb(string sourceMdfPath, string destinationDirectory)
        {
            try
            {
                Console.WriteLine($"Processing database file: {sourceMdfPath} to {destinationDirectory}");

                // Handle .mdf and corresponding .ldf file (assumption: .ldf has the same base name as .mdf)
                string mdfFile = sourceMdfPath;
                // Example: "C:\x\a.mdf" gives "C:\x\a.ldf".
                string ldfFile = Path.ChangeExtension(sourceMdfPath, ".ldf");

                // Process the database move
                string adsCashName = LocalDbUtils.ExtractAdsCashNameFrom(sourceMdfPath) ?? "";

                return MoveDatabase(mdfFile, ldfFile, destinationDirectory, adsCashName);
            }
            catch (Exception ex)
            {
                // Log the database-specific error
                Console.WriteLine($"Error processing database file: {ex.Message}");
                return false;
            }
        }

        // Copies the ADS folder, including its detached database files, to a new location.
        // Returns true when the source folder does not exist.
        public static bool CopyAdsDatabase(string source, string destination)
        {
            var helper = new AdsDatabaseMoveHelper();

            if (Directory.Exists(source))
            {
                // An early stop in CopyDirectory, or differing file or directory counts, fails the
                // copy.
                bool copied = helper.CopyDirectory(source, destination);
                bool successfulCopy = copied && helper.ValidateCopy(source, destination);

                if (successfulCopy)
                {
                    Console.WriteLine("Copying completed.");
                    return successfulCopy;
                }
                else
                {
                    Console.WriteLine("Copying did not completed.");
                    return successfulCopy;
                }

            }

            // No source folder counts as success, so there is nothing to copy.
            return true;
        }

    }
}
