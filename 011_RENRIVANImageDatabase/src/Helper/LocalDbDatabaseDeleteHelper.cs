/*
 * Removes a LocalDB database identified by where its files sit on disk, and can tear down a whole
 * data folder. The async static entry point asks the server catalog for a database with a file
 * under the folder. It then forces that database out in three steps, each on a fresh connection:
 * single-user mode, offline, then DROP. Each step runs only if the one before reported success.
 * The private steps log their own failures and return false instead of throwing, except the
 * lookup, which rethrows. The folder teardown hands the database, its analysis cache and the
 * folder's contents to other helpers, and swallows every error.
 */
using RENRIVAN.ImageDatabase;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RENRIVAN.ImageDatabase.Helper
{
    /// <summary>
    /// Instances hold only a connection string; each operation opens and disposes its own
    /// connection.
    /// </summary>
    public class LocalDbDatabaseDeleteHelper
    {
        private readonly string mConnectionString;

        /// <summary>
        /// A null argument falls back to the default LocalDB connection string, which is what the
        /// static entry point uses.
        /// </summary>
        public LocalDbDatabaseDeleteHelper(string connectionString = null)
        {
            mConnectionString = connectionString ?? LocalDbConnectionBuilder.GetLocalDbConnectionString();
        }

        /// <summary>
        /// Returns the first database with any file whose physical path starts with the given
        /// folder, compared case-insensitively. When several databases match, the row that comes
        /// back is not ordered, and query errors are logged and rethrown.
        /// </summary>
        private async Task<(bool Exists, string DatabaseName)> DatabaseExistsInLocationAsync(string directoryPath, CancellationToken cancellationToken)
        {
            string databaseName = null;
            // Only the path itself or paths below it match, so "C:\Data\Study1" does not match
            // files under "C:\Data\Study10". LIKE wildcards in the path are escaped.
            string query = @"
            SELECT 
                d.name AS DatabaseName
            FROM 
                sys.master_files mf
            JOIN 
                sys.databases d ON d.database_id = mf.database_id
            WHERE 
                LOWER(mf.physical_name) LIKE LOWER(@DirectoryPath)
                OR LOWER(mf.physical_name) LIKE LOWER(@DirectoryPath + '\%');";

            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                // Trailing separators are trimmed, and "[", "%" and "_" are wrapped in brackets so
                // they match literally. For example "C:\Data\Study_1\" becomes
                // "C:\Data\Study[_]1", which matches that exact file path or anything under
                // "C:\Data\Study[_]1\".
                command.Parameters.AddWithValue("@DirectoryPath", directoryPath.TrimEnd('\\', '/').Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]"));
                command.CommandTimeout = 60;

                try
                {
                    await connection.OpenAsync(cancellationToken);
                    // ExecuteScalar yields the first column of the first row, or null when no file
                    // matches, which falls through to (false, null).
                    object result = await command.ExecuteScalarAsync(cancellationToken);
                    if (result != null)
                    {
                        databaseName = result.ToString();
                        return (true, databaseName);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred while checking the database: " + ex.Message);
                    // Rethrowing, unlike the other steps, lets the caller's catch turn a lookup
                    // failure into a false result.
                    throw;
                }
            }
            return (false, databaseName);
        }

        /// <summary>
        /// ROLLBACK IMMEDIATE rolls back and disconnects other sessions so the later steps are not
        /// blocked. Any failure, including cancellation, is logged and reported as false.
        /// </summary>
        private async Task<bool> SetDatabaseToSingleUserAsync(string databaseName, CancellationToken cancellationToken)
        {
            // Closing brackets in the name are doubled so it stays one quoted identifier, e.g.
            // "a]b" becomes "[a]]b]".
            string query = $"ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                command.CommandTimeout = 60;
                try
                {
                    await connection.OpenAsync(cancellationToken);
                    await command.ExecuteNonQueryAsync(cancellationToken);
                    Console.WriteLine($"Database '{databaseName}' is set to single-user mode.");
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred while setting the database to single-user mode: " + ex.Message);
                }
            }
            return false;
        }

        private async Task<bool> SetDatabaseOfflineAsync(string databaseName, CancellationToken cancellationToken)
        {
            string query = $"ALTER DATABASE [{databaseName.Replace("]", "]]")}] SET OFFLINE WITH ROLLBACK IMMEDIATE";
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                SqlCommand command = new SqlCommand(query, connection);
                command.CommandTimeout = 60;
                try
                {
                    await connection.OpenAsync(cancellationToken);
                    await command.ExecuteNonQueryAsync(cancellationToken);
                    Console.WriteLine($"Database '{databaseName}' is set offline.");
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred while setting the database offline: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when all three statements ran; a false from single-user mode or from
        /// going offline skips everything after it.
        /// </summary>
        private async Task<bool> ForceDeleteDatabaseAsync(string databaseName, CancellationToken cancellationToken)
        {
            bool success = await SetDatabaseToSingleUserAsync(databaseName, cancellationToken);
            if (success)
            {
                success = await SetDatabaseOfflineAsync(databaseName, cancellationToken);
            }
            if (success)
            {
                string query = $"DROP DATABASE [{databaseName.Replace("]", "]]")}]";
                using (SqlConnection connection = new SqlConnection(mConnectionString))
                {
                    // No CommandTimeout is set here, so the drop uses the SqlCommand default of 30
                    // seconds instead of the 60 used by the earlier steps.
                    SqlCommand command = new SqlCommand(query, connection);
                    try
                    {
                        await connection.OpenAsync(cancellationToken);
                        await command.ExecuteNonQueryAsync(cancellationToken);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An error occurred while deleting the database: " + ex.Message);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true both when the drop succeeded and when no database has a file under the
        /// path, so callers can treat the folder as free of databases. False means the drop failed
        /// or the lookup threw, cancellation included.
        /// </summary>
        public static async Task<bool> DeleteDatabaseWithFilePathAsync(string dbFilePath, CancellationToken cancellationToken)
        {
            LocalDbDatabaseDeleteHelper deleteHelper = new LocalDbDatabaseDeleteHelper();
            try
            {
                var (databaseExists, databaseName) = await deleteHelper.DatabaseExistsInLocationAsync(dbFilePath, cancellationToken);
                if (databaseExists)
                {
                    if (await deleteHelper.ForceDeleteDatabaseAsync(databaseName, cancellationToken))
                    {
                        return true;
                    }
                    Console.WriteLine($"Failed to delete the database {databaseName}.");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error occurred during deleting database using file name: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Best effort: any exception ends the sequence silently, so the caller gets no signal of
        /// what was or was not removed.
        /// </summary>
        public static void SafelyDeleteDatabaseAndAnalysesAt(string path)
        {
            try
            {
                // Root or system folders stop the method before anything is deleted.
                if (!RENRIVAN.Common.FileUtils.IsNotRootOrSystemFolder(path))
                {
                    return;
                }
                // The last path segment, e.g. "Study1" for "C:\Data\Study1", is passed to the
                // LocalDB cleanup together with the full path.
                string dirName = System.IO.Path.GetFileName(path);
                var localdb = new LocalDbUtils();
                localdb.DeleteLocalDb(path, dirName);

                localdb.CheckAndDeleteAnalysisCasheFor(path);

                RENRIVAN.Common.FileUtils.SafelyCleanPath(path);
                // Directory.Delete without the recursive flag throws unless the folder is already
                // empty, so it depends on the cleaning step before it; that exception is swallowed
                // below.
                Directory.Delete(path);
            }

            catch { }
        }
    }
}
