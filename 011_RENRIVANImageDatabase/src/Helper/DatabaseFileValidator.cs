/*
 * Looks up the path of a database's data file on the server, and checks that path against an
 * expected path or against the file system. GetDatabaseFileLocation does the one query.
 * CompareDatabaseFileLocationWithExpectedLocation and DatabaseFileExist build on it and treat a
 * null location as failure. All paths pass through NormalizePath before use, so comparisons ignore
 * case.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using RENRIVAN.Common;

namespace RENRIVAN.ImageDatabase.Helper
{
    public class DatabaseFileValidator
    {
        
        private readonly string mConnectionString;

        public DatabaseFileValidator(string connectionString )
        {           
            mConnectionString = connectionString;
        }


        /// <summary>
        /// Reads physical_name from sys.master_files for the ROWS file (type = 0) of the named
        /// database. An unknown name makes DB_ID return NULL, so no row matches and the method
        /// returns null. Any connection or query exception also returns null, so callers cannot
        /// tell a missing database from a failed query.
        /// </summary>
        public string GetDatabaseFileLocation(string databaseName)
        {
            string query = @"
            SELECT physical_name 
            FROM sys.master_files 
            WHERE database_id = DB_ID(@DatabaseName) AND type = 0";

            using (var connection = new SqlConnection(mConnectionString))
            {
                var command = new SqlCommand(query, connection);
                command.CommandTimeout = 60;
                command.Parameters.AddWithValue("@DatabaseName", databaseName);
                try
                {
                    connection.Open();
                    var result = command.ExecuteScalar();
                    return result != null ? NormalizePath(result.ToString()) : null;

                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns false when the lookup yields null. Otherwise it compares both paths after
        /// lowercasing, so "C:\Db\X.mdf" matches "c:\db\x.mdf" but not "C:/db/x.mdf".
        /// </summary>
        public bool CompareDatabaseFileLocationWithExpectedLocation(string databaseName, string expectedFilePath)
        {
            string actualLocation = GetDatabaseFileLocation(databaseName);
            if (actualLocation == null)
            {
                return false;
            }

            string normalizedActualLocation = NormalizePath(actualLocation);
            string normalizedExpectedLocation = NormalizePath(expectedFilePath);
            return normalizedActualLocation == normalizedExpectedLocation;
        }


        /// <summary>
        /// Returns true only when a location is found and File.Exists confirms it. Any exception
        /// gives false.
        /// </summary>
        public bool DatabaseFileExist(string databaseName)
        {
            try
            {
                string dbFile = GetDatabaseFileLocation(databaseName);
                if (dbFile == null)
                {
                    return false;
                }

                if (!File.Exists(NormalizePath(dbFile)))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            
            }
        }

        /// <summary>
        /// Only lowercases the path with the invariant culture. Separators, relative segments and
        /// trailing spaces are left unchanged.
        /// </summary>
        private string NormalizePath(string path)
        {
            return path.ToLowerInvariant();
        }
    }
}
