using RENRIVAN.ImageDatabase.Utility;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace RENRIVAN.ImageDatabase.Helper
{
    /// <summary>
    /// Provides backup fucntionality to a LocalDB (SQL server) hosted database 
    /// using SqlServerConnection and System.Data.SqlClient library.
    /// </summary>
    public class LocalDbBackupHelper
    {
        private readonly string mConnectionString;

        /// <summary>
        /// Initializes a new instance of the LocalDbBackupHelper class.
        /// </summary>
        /// <param name="connectionString">Optional custom connection string. If not provided,
        /// the helper uses LocalDbConnectionBuilder to get test connection.</param>
        public LocalDbBackupHelper(string connectionString = null)
        {
            mConnectionString = connectionString ?? LocalDbConnectionBuilder.GetLocalDbConnectionString();
        }

        // Back's up the database only once per day. Multiple calls to this function
        // don't yield multiple backups. The folder is cleaned up to keep only
        // a specific number (5) of the newest backups.
        //
        public bool BackupDatabase(string databaseName, string dataFilePath)
        {
            if (string.IsNullOrEmpty(databaseName) || string.IsNullOrEmpty(dataFilePath))
            {
                throw new ArgumentException("Arguments cannot be null or empty.");
            }

            string backupFolder = Path.GetDirectoryName(dataFilePath);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(dataFilePath);

            // Creating timestamped backup file name
            string backupFileName = $"{fileNameWithoutExtension}_{DateTime.Now:yyyy_MM_dd}.bak";
            // Example: "C:\d\phidbdata.mdf" on 2 March gives "C:\d\phidbdata_2024_03_02.bak",
            // placed beside the data file. Only the date is in the name, so at most one backup per
            // day is kept.
            string backupFilePath = Path.Combine(backupFolder, backupFileName);

            // Checking if a backup for today has already been created
            if (DoesTodaysBackupExist(fileNameWithoutExtension, backupFolder))
            {
                Console.WriteLine("A backup file for today already exists. Skipping backup.");
                return false;
            }

            string sqlCommand = @"
                BACKUP DATABASE @DatabaseName
                TO DISK = @BackupFilePath
                WITH FORMAT,
                MEDIANAME = 'DbBackup',
                NAME = @BackupName;";

            try
            {
                using (var connection = new SqlConnection(mConnectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand(sqlCommand, connection))
                    {
                        command.CommandTimeout = 120; 
                        command.Parameters.AddWithValue("@DatabaseName", databaseName);
                        command.Parameters.AddWithValue("@BackupFilePath", backupFilePath);
                        command.Parameters.AddWithValue("@BackupName", "Full Backup of " + databaseName);
                        // Execute the command
                        command.ExecuteNonQuery();
                        Console.WriteLine($"Backup of database '{databaseName}' completed successfully to '{backupFilePath}'.");
                    }
                }

                BackupCleanUp(backupFolder);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred while backing up the database: " + e.Message);
                return false;
            }
        }

        private static void BackupCleanUp(string backupFolder)
        {
            // Fetch all backup files in the backup folder
            var backupFiles = Directory.GetFiles(backupFolder, $"phidbdata_*.bak")
                                       .Select(f => new FileInfo(f))
                                       .OrderBy(f => f.CreationTime)  // Order files by creation time
                                       .ToList();

            // Calculate how many files need to be removed
            var filesToDelete = backupFiles.Count - 5;

            // Loop through and delete files from the oldest until only 5 backups remain
            if (backupFiles.Count > 5)
            {
                for (int i = 0; i < filesToDelete; i++)
                {
                    try
                    {
                        Console.WriteLine("Deleting " + backupFiles[i].FullName);
                        backupFiles[i].Delete();
                    }
                    catch (IOException ioEx)
                    {
                        // Handle issues related to I/O, such as file being locked
                        Console.WriteLine($"IO Error deleting file {backupFiles[i].FullName}: {ioEx.Message}");
                    }
                    catch (UnauthorizedAccessException unAuthEx)
                    {
                        // Handle permissions issues
                        Console.WriteLine($"Access Error deleting file {backupFiles[i].FullName}: {unAuthEx.Message}");
                    }
                }
            }
            Console.WriteLine("Backup cleanup completed.");
        }

        // Checks if a backup file created the same day already exists.
        // We only need to backup once a day. 
        private static bool DoesTodaysBackupExist(string fileNameWithoutExtension, string backupFolder)
        {
            // Returning false here means "no backup today", so the caller goes on to try a backup.
            if (string.IsNullOrEmpty(fileNameWithoutExtension) || string.IsNullOrEmpty(backupFolder))
            {
                Console.WriteLine("Backup file name and backup directory cannot be empty!");
                return false;
            }

            // Create the date part of the expected backup file name
            string todayDate = DateTime.Now.ToString("yyyy_MM_dd");
            string todaysBackupFileName = $"{fileNameWithoutExtension}_{todayDate}.bak";

            // Check if a backup file with this name exists
            return Directory.GetFiles(backupFolder, todaysBackupFileName).Any();
        }
    }
}
