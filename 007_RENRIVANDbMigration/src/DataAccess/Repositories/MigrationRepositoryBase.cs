/*
 * Copies a SQL Server Compact database into a freshly built LocalDb database and reports each
 * stage through logger progress ids and MigrationInfo. MigrateSqlCeData checks the settings, the
 * source database and the LocalDb instance. MigrateData then rebuilds the destination, creates the
 * tables and lists the source tables, passing each one to the subclass's ProcessTable. Finally it
 * applies primary keys, constraints and identity settings. Success requires every table copy and
 * every closing step to succeed.
 */
using RENRIVAN.DbMigration.DataAccess.Models;
using RENRIVAN.DbMigration.DataAccess.Verification;
using System;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    internal abstract class MigrationRepositoryBase : LocalDbOperationRepository, IMigrationRepositoryBase, ILocalDbOperationRepository
    {

        public MigrationRepositoryBase(BaseMigrationInfo dbMigrationInfo) : base(dbMigrationInfo)
        {
        }

        /// <summary>
        /// Progress ids 1 to 3 mark the checks here; MigrateData continues with 4 to 7, plus 601
        /// and up for individual tables. Every refusal path sets Failed and returns false, and both
        /// connections are disposed whichever branch returns.
        /// </summary>
        public bool MigrateSqlCeData()
        {
            var progressMessage = "Checking migration connectionstring";
            int progressId = 1;
            mLogger.LogProgress(progressMessage, progressId);

            if (MigrationConnectionString != null && IsReadyForDbOperation)
            {
                bool isDbCreated = false;
                bool isTableCreated = false;
                MigrationInfo.Status = ProcessingStatus.Processing;
                var newCreatedCustomDbConnectionString = string.Empty;
                // The connections are created here but opened only in MigrateData, after the
                // source is confirmed reachable and the instance exists.
                using (var sourceConnection = new System.Data.SqlServerCe.SqlCeConnection(SourceDbConnectionString))
                {
                    using (var destinationConnection = new System.Data.SqlClient.SqlConnection(DestinationDbConnectionString))
                    {

                        progressMessage = "Checking source database";
                        progressId = 2;
                        mLogger.LogProgress(progressMessage, progressId);
                        var databaseInspectorRepository = new DatabaseInspectorRepository();


                        // The source is checked before the LocalDb instance, so an unreachable
                        // source is reported even when the instance is also missing.
                        if (databaseInspectorRepository.DoVerifyDatabaseAvailability(SourceDbConnectionString))
                        {
                            progressMessage = "Checking LocalDb instance";
                            progressId = 3;
                            mLogger.LogProgress(progressMessage, progressId);

                            if (!EnsureDatabaseInstanceExist())
                            {
                                progressMessage = "Error: RenrivanLocalDb instance is not created!";
                                mLogger.LogError(progressMessage, progressId);
                                MigrationInfo.LastMessage = "RenrivanLocalDb instance is not created!";
                                MigrationInfo.Status = ProcessingStatus.Failed;
                                return false;
                            }
                            return MigrateData(ref isDbCreated, ref isTableCreated, ref newCreatedCustomDbConnectionString, sourceConnection, destinationConnection);

                        }
                        else
                        {
                            progressMessage = "Error: Connecting source MSSQL-CE database failed!";
                            mLogger.LogError(progressMessage, progressId);
                            MigrationInfo.LastMessage = "Error: Connecting source MSSQL-CE database failed!";
                            MigrationInfo.Status = ProcessingStatus.Failed;
                            return false;
                        }
                    }
                }
            }
            else
            {
                progressMessage = "Error: Can not migrate any data from " + MigrationInfo.Path + "!";
                mLogger.LogError(progressMessage, progressId);
                MigrationInfo.LastMessage = "Error: Can not migrate any data from " + MigrationInfo.Path + "!";
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }
        }

        /// <summary>
        /// The ref parameters write the step flags and the new connection string back to
        /// MigrateSqlCeData's locals. After the rebuild through DestinationDbConnectionString,
        /// every later step uses a connection string that attaches the new database file directly,
        /// not the opened destinationConnection.
        /// </summary>
        private bool MigrateData(ref bool isDbCreated,
                                 ref bool isTableCreated,
                                 ref string newCreatedCustomDbConnectionString,
                                 SqlCeConnection sourceConnection,
                                 SqlConnection destinationConnection)
        {
            string progressMessage;
            int progressId = 4;
            try
            {
                sourceConnection.Open();
                destinationConnection.Open();
                progressMessage = "Preparing and creating the database";
                mLogger.LogProgress(progressMessage, progressId);
                //First ensure that the database is created and we have connection to the database.
                isDbCreated = KillAndDeleteAndCreateDatabase(DestinationDbConnectionString, CustomDb);
                if (isDbCreated)
                {
                    var serverName = RENRIVAN.DbMigration.DataAccess.Models.DefaultSettings.LocalDbServerName;
                    // With server S and file F.mdf this produces Data
                    // Source=S;AttachDbFilename=F.mdf;Integrated Security=True;.
                    newCreatedCustomDbConnectionString = "Data Source=" + serverName + ";AttachDbFilename=" + CustomDb.DatabaseFilePathWithExtension + ";Integrated Security=True;";

                    progressMessage = "Creating tables in the database";
                    progressId = 5;
                    mLogger.LogProgress(progressMessage, progressId);
                    isTableCreated = CreateTableLists(newCreatedCustomDbConnectionString, CustomDb);

                }
                else
                {
                    progressMessage = "Error: Was not able to create the database.";
                    mLogger.LogError(progressMessage, progressId);
                    MigrationInfo.LastMessage = "Error: Was not able to create the database.";
                    MigrationInfo.Status = ProcessingStatus.Failed;
                    return false;
                }


                // Ensure tables are created
                if (isTableCreated)
                {
                    mLogger.Log("All Tables created successfully.");

                    progressMessage = "Copying data from old database to new database.";
                    progressId = 6;
                    mLogger.LogProgress(progressMessage, progressId);

                    var allTablesCopied = true;
                    // Lists the user tables of the Compact database. The reader stays open on
                    // sourceConnection while ProcessTable is handed that same connection for each
                    // table.
                    using (var getAllTablesCommand = new SqlCeCommand("SELECT table_name FROM information_schema.tables WHERE table_type = 'TABLE'", sourceConnection))
                    {
                        using (var getAllTablesReader = getAllTablesCommand.ExecuteReader())
                        {
                            int index = 1;

                            while (getAllTablesReader.Read())
                            {
                                var tableName = getAllTablesReader["table_name"].ToString();
                                progressMessage = "Processing " + tableName;
                                // Each table gets its own progress id; for example, the third
                                // table read is reported as 603.
                                progressId = 600 + index;
                                mLogger.LogProgress(progressMessage, progressId);
                                // A table that fails to copy does not stop the migration, but the
                                // migration is reported as failed at the end.
                                if (!ProcessTable(tableName, sourceConnection, newCreatedCustomDbConnectionString))
                                {
                                    allTablesCopied = false;
                                }
                                index++;

                            }
                        }


                    }

                    progressMessage = "Setting primarykey and constrains.";
                    progressId = 7;
                    mLogger.LogProgress(progressMessage, progressId);
                    // All three closing steps run even after a failed table copy or a failed
                    // earlier step, because each result is stored before the combined check. A
                    // failing step sets its own Failed status and message, which the general
                    // failure message below then replaces.
                    var primarykey = SetAllTablePrimaryKey(newCreatedCustomDbConnectionString, CustomDb);
                    var constraint = SetAllTableConstraint(newCreatedCustomDbConnectionString, CustomDb);
                    var identityoff = SetAllTableIdentityInsertOff(newCreatedCustomDbConnectionString, CustomDb);

                    if (allTablesCopied && primarykey && constraint && identityoff)
                    {
                        mLogger.Log("Database migration finished successfully.");
                        MigrationInfo.LastMessage = "Database migration finished successfully.";
                        MigrationInfo.Status = ProcessingStatus.Success;

                        return true;
                    }
                    else
                    {
                        progressMessage = "Database migration failed. This may happend becaouse of data mismatch at the source SQL-CE database, since some data may be missing in the source database!";
                        mLogger.LogError(progressMessage, progressId);
                        MigrationInfo.LastMessage = progressMessage;
                        MigrationInfo.Status = ProcessingStatus.Failed;

                        return false;
                    }


                }
                else
                {
                    progressMessage = "Error: Was not able to create RENRIVAN tables on LocalDb.";
                    mLogger.LogError(progressMessage, progressId);
                    MigrationInfo.LastMessage = "Error: Was not able to create RENRIVAN tables on LocalDb.";
                    MigrationInfo.Status = ProcessingStatus.Failed;
                    return false;
                }



            }
            catch (Exception ex)
            {
                // progressId still holds the last stage reached, so an exception while copying the
                // second table is logged with id 602.
                progressMessage = "Error: migrating SqlCe database failed: " + ex.Message;
                mLogger.LogError(progressMessage, progressId);
                MigrationInfo.LastMessage = "Error: migrating SqlCe database failed: " + ex.Message;
                MigrationInfo.Status = ProcessingStatus.Failed;
                return false;
            }
        }

        private static bool EnsureDatabaseInstanceExist()
        {
            return DatabaseInstanceFactory.Instance.CheckAndCreateLocalDbInstance("RenrivanLocalDb");
        }

        /// <summary>
        /// Subclasses implement this to copy one table from the open Compact connection into the
        /// database reached by customDbConnectionString. Returning false marks the migration as
        /// failed without stopping the remaining tables.
        /// </summary>
        public abstract bool ProcessTable(string tableName, SqlCeConnection connection, string customDbConnectionString);

        /// <summary>
        /// Logs one name: value line per column of the current row, so the caller must already have
        /// called Read. A null reader, or one with no columns, logs nothing.
        /// </summary>
        public void DisplayRowData(SqlCeDataReader reader)
        {
            if (reader != null && reader.FieldCount > 0)
            {
                mLogger.Log("Processing row:");
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    mLogger.Log($"{reader.GetName(i)}: {reader.GetValue(i)}");
                }
                mLogger.Log("------");
            }
        }
    }
}
