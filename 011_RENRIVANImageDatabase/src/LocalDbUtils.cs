using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.ImageDatabase.Helper;

namespace RENRIVAN.ImageDatabase
{
    /// <summary>
    /// LocalDB tooling for the image database and its analysis data stores: create a store's
    /// database, name it, and remove the databases that belong to an image database folder.
    /// </summary>
    public class LocalDbUtils
    {
        /// <summary>
        /// Creates the database input names, with its data and log files at input's paths, runs
        /// createSql in it and detaches it. Returns false, after writing the cause to the console,
        /// on any failure.
        /// </summary>
        public bool CreateADSLocalDb(LocalDbInfo input, string[] createSql)
        {
            try
            {
                using (var connection = new SqlConnection(input.LocalDbConnectionString))
                {
                    connection.Open();
                    // CREATE DATABASE takes no parameters for its names and files, so the
                    // statement is put together on the server from the parameter values.
                    string query = @"DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@DatabaseName) +
                        N' ON PRIMARY (NAME = N''' + REPLACE(@DatabaseName, N'''', N'''''') + N'_data'', FILENAME = N''' + REPLACE(@DataFile, N'''', N'''''') + N''')' +
                        N' LOG ON (NAME = N''' + REPLACE(@DatabaseName, N'''', N'''''') + N'_log'', FILENAME = N''' + REPLACE(@LogFile, N'''', N'''''') + N''')';
                        EXEC (@sql);";
                    using (var command = new SqlCommand(query, connection))
                    {
                        command.CommandTimeout = 60;
                        command.Parameters.AddWithValue("@DatabaseName", input.DatabaseName);
                        command.Parameters.AddWithValue("@DataFile", input.DataFileFullPath);
                        command.Parameters.AddWithValue("@LogFile", input.LogFileFullPath);
                        command.ExecuteNonQuery();
                    }
                }

                using (var connection = new SqlConnection(input.LocalDbInitialConnectionString))
                {
                    connection.Open();
                    foreach (var sql in createSql)
                    {
                        using (var command = new SqlCommand(sql, connection))
                        {
                            command.CommandTimeout = 60;
                            command.ExecuteNonQuery();
                        }
                    }
                }

                // Detached again, so the store's connections can attach it from its file.
                SqlConnection.ClearAllPools();
                using (var connection = new SqlConnection(input.LocalDbConnectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand("EXEC sp_detach_db @DatabaseName", connection))
                    {
                        command.CommandTimeout = 60;
                        command.Parameters.AddWithValue("@DatabaseName", input.DatabaseName);
                        command.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ADS: Create LocalDb failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The database name an analysis data store file gets on LocalDB: "Ads_" and the folder
        /// three levels up for a file named ads, else "Anl_" and the file name. Null when the file
        /// name leaves nothing after sanitizing.
        /// </summary>
        public static string ExtractAdsCashNameFrom(string path)
        {
            string name = HelperUtil.SanitizeStringWithNoSpace(Path.GetFileNameWithoutExtension(path));
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            return name == "ads" ? "Ads_" + HelperUtil.GetNthFolderName(path, 3) : "Anl_" + name;
        }

        /// <summary>
        /// Drops the image database whose files lie in the Database folder under path; when none
        /// is found there, the database named databaseName if its files are gone.
        /// </summary>
        public void DeleteLocalDb(string path, string databaseName)
        {
            string databaseFolder = Path.Combine(path, ImageDB.DatabaseFolderName);
            // Run on the thread pool so the helper's awaits never need the caller's context.
            Task.Run(() => LocalDbDatabaseDeleteHelper.DeleteDatabaseWithFilePathAsync(databaseFolder, CancellationToken.None)).GetAwaiter().GetResult();
            new OrphanedDatabaseDeleter().DeleteOrphanedDatabase(databaseName);
        }

        /// <summary>
        /// Drops every analysis data store database whose files lie in the experiments folder
        /// under path.
        /// </summary>
        public void CheckAndDeleteAnalysisCasheFor(string path)
        {
            string experimentsFolder = Path.Combine(path, ImageDB.ExperimentsFolderName);
            // A database that is still found after its drop ends the loop.
            string dropped = null;
            for (var found = LocalDbMaintenanceHelper.DatabaseExistsInLocation(experimentsFolder);
                found.DatabaseExists && found.DatabaseName != dropped;
                found = LocalDbMaintenanceHelper.DatabaseExistsInLocation(experimentsFolder))
            {
                dropped = found.DatabaseName;
                Task.Run(() => LocalDbDatabaseDeleteHelper.DeleteDatabaseWithFilePathAsync(experimentsFolder, CancellationToken.None)).GetAwaiter().GetResult();
            }
        }
    }
}
