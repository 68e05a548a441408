/*
 * Drops a database when its registered data file no longer fits what the caller expects. Each
 * public overload first confirms the name exists with DB_ID. It then asks DatabaseFileValidator,
 * sharing the same connection string, either whether the location matches a given path or whether
 * the file exists on disk. Only a successful DROP DATABASE returns true. Every other outcome is
 * logged or silent and returns false.
 */
using System;
using System.Data.SqlClient;
using RENRIVAN.Common;

namespace RENRIVAN.ImageDatabase.Helper
{
    public class OrphanedDatabaseDeleter
    {
        private readonly DatabaseFileValidator mFileValidator;
        private readonly string mConnectionString;

        public OrphanedDatabaseDeleter(string connectionString = null)
        {
            // A null argument falls back to the builder's default, and the validator receives the
            // same resolved string.
            mConnectionString = connectionString ?? (LocalDbConnectionBuilder.GetLocalDbConnectionString());
            mFileValidator = new DatabaseFileValidator(mConnectionString);
        }

        /// <summary>
        /// The validator also reports a mismatch when it cannot read the location, for example
        /// after a query error. In that case the database is dropped too. A matching path, compared
        /// without case, leaves the database untouched and returns false.
        /// </summary>
        public bool DeleteOrphanedDatabase(string databaseName, string expectedFilePath)
        {
            if (!DatabaseExists(databaseName))
            {
                return false;
            }

        

            if (!mFileValidator.CompareDatabaseFileLocationWithExpectedLocation(databaseName, expectedFilePath))
            {
               
                return DeleteDatabase(databaseName);
            }
            else
            {
                Console.WriteLine("Database '" + databaseName + "' file path matches the expected location. No action taken.");
                return false;
            }
        }

        /// <summary>
        /// Drops the database when the validator finds no location, finds a location whose file is
        /// missing, or hits an exception. When the file exists, nothing is dropped and the result
        /// is false.
        /// </summary>
        public bool DeleteOrphanedDatabase(string databaseName)
        {
            if (!DatabaseExists(databaseName))
            {
                return false;
            }

            if (!mFileValidator.DatabaseFileExist(databaseName))
            {
                return DeleteDatabase(databaseName);
            }
            else
            {
                Console.WriteLine("Database '" + databaseName + "' file path matches the expected location. No action taken.");
                return false;
            }
        }




        /// <summary>
        /// SELECT DB_ID(name) always returns one row, holding DBNULL for an unknown name. That is
        /// why DBNull.Value is checked as well as null. Errors are logged and give false.
        /// </summary>
        private bool DatabaseExists(string databaseName)
        {
            string query = "SELECT DB_ID(@DatabaseName)";

            using (var connection = new SqlConnection(mConnectionString))
            {
                var command = new SqlCommand(query, connection);
                command.CommandTimeout = 60;
                command.Parameters.AddWithValue("@DatabaseName", databaseName);
                try
                {
                    connection.Open();
                    var result = command.ExecuteScalar();
                    return result != DBNull.Value && result != null;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred while checking if the database exists: " + ex.Message);
                    return false;
                }
            }
        }

        private static string EscapeIdentifier(string name)
        {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// The name is bracket-escaped because DROP DATABASE cannot take it as a parameter. A
        /// failure, for example while sessions still use the database, is logged and gives false.
        /// </summary>
        private bool DeleteDatabase(string databaseName)
        {
            string query = $"DROP DATABASE [{EscapeIdentifier(databaseName)}]";

            using (var connection = new SqlConnection(mConnectionString))
            {
                var command = new SqlCommand(query, connection);
                try
                {
                    command.CommandTimeout = 60;
                    connection.Open();
                    command.ExecuteNonQuery();
                    Console.WriteLine("Database '" + databaseName + "' has been deleted.");
                
                    return true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("An error occurred while deleting the database: " + ex.Message);
                    return false;
                }
            }
        }
    }
}
