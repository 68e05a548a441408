/*
 * Rebuilds a destination SQL Server database and shapes its schema, with each rebuild and schema
 * method opening its own connection from the given connection string and running SQL supplied by
 * LocalDbQueryFactory. On failure these methods log the error, write it to MigrationInfo and
 * return false. The two rebuild methods chain the base class helpers: end other sessions (only in
 * the Kill variant), drop the database if it is registered, remove leftover data and log files,
 * then create it. MigrateData runs the schema methods after a rebuild, while the per-table
 * identity helpers reuse a command the caller already holds.
 */
using RENRIVAN.DbMigration.DataAccess.Queries;
using RENRIVAN.DbMigration.DataAccess.Models;
using System;
using System.Data.SqlClient;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    internal class LocalDbOperationRepository : LocalDbOperationRepositoryBase, ILocalDbOperationRepository
    {
        public LocalDbOperationRepository(BaseMigrationInfo dbMigrationInfo) : base(dbMigrationInfo)
        {
        }

        /// <summary>
        /// Sessions are ended first so DROP DATABASE is not blocked by other connections, and the
        /// drop comes before file deletion so the files are no longer attached when they are
        /// removed. The results of KillTheDatabaseProcess and DeleteDatabase do not stop the
        /// sequence, so the outcome rests on CreateDatabase or on an exception. For example, an
        /// IOException from File.Delete on a locked file reaches the catch, which sets Failed.
        /// </summary>
        public bool KillAndDeleteAndCreateDatabase(string connectionString, CustomDatabase db)
        {
            try
            {
                string databaseName = db.DatabaseName;
                string path = db.DatabaseFilePathWithExtension;
                string logFilePathWithExtension = db.DatabaseLogFilePathWithExtension;
                KillTheDatabaseProcess(connectionString, databaseName);

                if (CheckIfDatabaseExists(connectionString, databaseName))
                {
                    DeleteDatabase(connectionString, databaseName);
                }

                // Either file alone triggers DeleteFiles, which checks each path again, so a stray
                // log file without its data file is still removed.
                if (System.IO.File.Exists(path) || System.IO.File.Exists(logFilePathWithExtension))
                {
                    DeleteFiles(path, logFilePathWithExtension);
                }

                // CreateDatabase catches its own errors and sets only LastMessage, so a false here
                // returns without setting Status; MigrateData sets Failed in that case.
                if (CreateDatabase(connectionString, db))
                    return true;

                return false;

            }
            catch (Exception ex)
            {
                mLogger.Log("Error did not managed to delete and create database." + ex.Message);
                MigrationInfo.LastMessage = "Error did not managed to delete and create database." + ex.Message;
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }
        }

        /// <summary>
        /// Follows the same sequence as KillAndDeleteAndCreateDatabase but does not end other
        /// sessions first. If other sessions hold the database, DeleteDatabase returns false and
        /// the method still goes on to file deletion and creation.
        /// </summary>
        public bool DeleteAndCreateDatabase(string connectionString, CustomDatabase db)
        {
            try
            {

                string databaseName = db.DatabaseName;
                string path = db.DatabaseFilePathWithExtension;
                string logFilePathWithExtension = db.DatabaseLogFilePathWithExtension;

                if (CheckIfDatabaseExists(connectionString, databaseName))
                {
                    DeleteDatabase(connectionString, databaseName);
                }

                if (System.IO.File.Exists(path) || System.IO.File.Exists(logFilePathWithExtension))
                {
                    DeleteFiles(path, logFilePathWithExtension);
                }

                if (CreateDatabase(connectionString, db))
                    return true;

                return false;

            }
            catch (Exception ex)
            {
                mLogger.Log("Error did not managed to delete and create database. " + ex.Message);
                MigrationInfo.LastMessage = "Error did not managed to delete and create database. " + ex.Message;
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }
        }


        /// <summary>
        /// Runs the CREATE statement built from the CustomDatabase on a fresh connection and
        /// returns true once it executes. On error it logs and sets LastMessage but leaves Status
        /// to the caller.
        /// </summary>
        private bool CreateDatabase(string connectionString, CustomDatabase db)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    var sqlCommand = new System.Data.SqlClient.SqlCommand(LocalDbQueryFactory.CreateDatabaseQuery(db), connection);
                    sqlCommand.ExecuteNonQuery();
                    mLogger.Log("Database created successfully.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Wenn die Datenbank nicht erstellt werden kann, wird ein Fehler angezeigt
                mLogger.Log("Error creating database: " + ex.Message);
                MigrationInfo.LastMessage = "Error creating database: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Runs each script from CreateTableListQuery in order on one connection. The first script
        /// that throws ends the loop, and scripts already run stay applied because no transaction
        /// wraps them. An empty list opens the connection and returns true.
        /// </summary>
        public bool CreateTableLists(string connectionString, CustomDatabase db)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();


                    var tableScripts = LocalDbQueryFactory.CreateTableListQuery();

                    foreach (var script in tableScripts)
                    {
                        var command = new SqlCommand(script, connection);
                        command.ExecuteNonQuery();

                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                mLogger.Log("Error creatig table: " + ex.Message);
                MigrationInfo.LastMessage = "Error creatig table: " + ex.Message;
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }
        }

        /// <summary>
        /// Unlike CreateTableLists, this sends the whole query from CreateTablesQuery as a single
        /// batch in one ExecuteNonQuery call.
        /// </summary>
        public bool CreateTables(string connectionString, CustomDatabase db)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    var tableQuery = LocalDbQueryFactory.CreateTablesQuery();
                    var sqlCommand = new System.Data.SqlClient.SqlCommand(tableQuery, connection);
                    sqlCommand.ExecuteNonQuery();

                    return true;
                }
            }
            catch (Exception ex)
            {
                mLogger.Log("Error creatig table: " + ex.Message);
                MigrationInfo.LastMessage = "Error creatig table: " + ex.Message;
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }

        }

        public bool SetAllTableIdentityInsertOn(string connectionString, CustomDatabase db)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    var IdentityInsertOn = LocalDbQueryFactory.CreateIdentityInsertOnQuery();
                    var sqlCommand = new System.Data.SqlClient.SqlCommand(IdentityInsertOn, connection);
                    sqlCommand.ExecuteNonQuery();
                    mLogger.Log("Set Identity Insert On successfully.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                mLogger.Log("Error creating database: " + ex.Message);
                MigrationInfo.LastMessage = "Error creating database: " + ex.Message;
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }
        }

        /// <summary>
        /// MigrateData calls this after all rows are copied, then calls SetAllTableConstraint and
        /// SetAllTableIdentityInsertOff; each of the three reports its own failure through
        /// MigrationInfo.
        /// </summary>
        public bool SetAllTablePrimaryKey(string connectionString, CustomDatabase db)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    var primaryKey = LocalDbQueryFactory.CreatePrimaryKeyQuery();
                    var sqlCommand = new System.Data.SqlClient.SqlCommand(primaryKey, connection);
                    sqlCommand.ExecuteNonQuery();
                    mLogger.Log("Priamry key set successfully.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                mLogger.Log("Error setting priamry key: " + ex.Message);
                MigrationInfo.LastMessage = "Error setting priamry key: " + ex.Message;
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }
        }

        public bool SetAllTableConstraint(string connectionString, CustomDatabase db)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    var constraint = LocalDbQueryFactory.CreateConstraintQuery();
                    var sqlCommand = new System.Data.SqlClient.SqlCommand(constraint, connection);
                    sqlCommand.ExecuteNonQuery();
                    mLogger.Log("Constraint set successfully.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                mLogger.Log("Error: " + ex.Message);
                MigrationInfo.LastMessage = "Error: " + ex.Message;
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }
        }

        public bool SetAllTableIdentityInsertOff(string connectionString, CustomDatabase db)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    var IdentityInsertOff = LocalDbQueryFactory.CreateIdentityInsertOffQuery();
                    var sqlCommand = new System.Data.SqlClient.SqlCommand(IdentityInsertOff, connection);
                    sqlCommand.ExecuteNonQuery();
                    mLogger.Log("Set Identity Insert Off successfully. successfully.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                mLogger.Log("Error: " + ex.Message);
                MigrationInfo.LastMessage = "Error: " + ex.Message;
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }
        }


        /// <summary>
        /// Overwrites the CommandText of the caller's command, so the setting applies to that
        /// command's connection. SQL Server allows IDENTITY_INSERT ON for only one table per
        /// session, so the Off counterpart must run before the next table is switched on. The table
        /// name goes into the statement exactly as given.
        /// </summary>
        public void SetCurrentTableIdentityInsertOn(SqlCommand command, string tableName)
        {
            command.CommandText = $"SET IDENTITY_INSERT {tableName} ON;";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// After this runs, inserts on that session that supply explicit values to the table's
        /// identity column are rejected again.
        /// </summary>
        public void SetCurrentTableIdentityInsertOff(SqlCommand command, string tableName)
        {
            command.CommandText = $"SET IDENTITY_INSERT {tableName} OFF;";
            command.ExecuteNonQuery();
        }

    }
}
