/*
 * Handles two maintenance requests on the RenrivanLocalDb instance: reporting whether the
 * configured custom database is present, and removing it. Each public method first makes sure the
 * instance is available and the maintenance settings are ready. It then passes
 * LocalDbConnectionString and CustomDb to a private worker built on the base class helpers. Guard
 * refusals are written to the BaseMigrationInfo given to the constructor, while the workers write
 * their outcome to MaintenanceInfo.
 */
using RENRIVAN.DbMigration.DataAccess.Models;
using System;
using System.Data.SqlClient;
using System.Threading;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    internal class MaintenanceRepository : LocalDbOperationRepositoryBase, IMaintenanceRepository
    {
        /// <summary>
        /// Holds the same BaseMigrationInfo object that is passed to the base constructor; the
        /// guard branches below report their refusals through it.
        /// </summary>
        private BaseMigrationInfo mBaseMigrationInfo;
        public MaintenanceRepository(BaseMigrationInfo baseMigrationInfo) : base(baseMigrationInfo)
        {
            this.mBaseMigrationInfo = baseMigrationInfo;

        }

        public void CheckCustomDatabaseExist()
        {
            // The instance check runs before the settings check, so a missing instance is reported
            // even when the settings are also missing.
            if (HasDatabaseInstance())
            {
                if (MaintenanceConnectionString != null && IsReadyForDbOperation)
                {
                    InternalCheckCustomDatabaseExist(LocalDbConnectionString, CustomDb);
                }
                else
                {
                    this.mLogger.Log("Given data is not enugh for any database operation");
                    this.mBaseMigrationInfo.LastMessage = "Given data is not enugh for any database operation";
                    this.mBaseMigrationInfo.Status = ProcessingStatus.Failed;
                }
            }
            else
            {
                this.mLogger.Log("RenrivanLocalDb instance is not created!");
                this.mBaseMigrationInfo.LastMessage = "RenrivanLocalDb instance is not created!";
                this.mBaseMigrationInfo.Status = ProcessingStatus.Failed;
            }

        }

        /// <summary>
        /// Uses the same two guards as CheckCustomDatabaseExist, leading to the removal worker
        /// instead.
        /// </summary>
        public void DeleteCustomDatabase()
        {
            if (HasDatabaseInstance())
            {
                if (MaintenanceConnectionString != null && IsReadyForDbOperation)
                {
                    InternalDeleteCustomDatabase(LocalDbConnectionString, CustomDb);
                }
                else
                {
                    this.mLogger.Log("Given data is not enugh for any database operation");
                    this.mBaseMigrationInfo.LastMessage = "Given data is not enugh for any database operation";
                    this.mBaseMigrationInfo.Status = ProcessingStatus.Failed;
                }
            }
            else
            {
                this.mLogger.Log("RenrivanLocalDb instance is not created!");
                this.mBaseMigrationInfo.LastMessage = "RenrivanLocalDb instance is not created!";
                this.mBaseMigrationInfo.Status = ProcessingStatus.Failed;
            }
        }

        /// <summary>
        /// Delegates to DatabaseInstanceFactory with the instance name RenrivanLocalDb, the same
        /// name MigrationRepositoryBase uses. A false result makes the public methods report
        /// Failed.
        /// </summary>
        private bool HasDatabaseInstance()
        {
            return DatabaseInstanceFactory.Instance.CheckAndCreateLocalDbInstance("RenrivanLocalDb");
        }

        /// <summary>
        /// Removal runs in stages. ForceDetachDatabase drops the database and its result is not
        /// used, then the registry is checked again so DeleteDatabase runs only if the name is
        /// still there. Success needs both flags true: with the database already gone and neither
        /// file on disk, both end true. An exception from CheckIfDatabaseExists lands in the catch
        /// and sets Failed.
        /// </summary>
        private void InternalDeleteCustomDatabase(string connectionString, CustomDatabase db)
        {
            var isDbDeleted = false;
            var isFileDeleted = true;
            try
            {
                string databaseName = db.DatabaseName;
                string path = db.DatabaseFilePathWithExtension;
                string logFilePathWithExtension = db.DatabaseLogFilePathWithExtension;
                this.mLogger.Log("Trying to delete the database " + databaseName);

                ForceDetachDatabase(connectionString, databaseName);

                if (CheckIfDatabaseExists(connectionString, databaseName))
                {
                    isDbDeleted = DeleteDatabase(connectionString, databaseName);

                }
                else
                {
                    isDbDeleted = true;
                    this.mLogger.Log("Database name " + databaseName + " does not exist");
                }

                // If either file is still present, both paths go to DeleteFilesWithRetry, which
                // may wait several seconds before giving up.
                if (System.IO.File.Exists(path) || System.IO.File.Exists(logFilePathWithExtension))
                {
                    isFileDeleted = false;
                    isFileDeleted = DeleteFilesWithRetry(path, logFilePathWithExtension);
                }
                else
                {
                    isFileDeleted = true;
                    this.mLogger.Log("Database files does not exist");
                }

                if (isFileDeleted & isDbDeleted)
                {
                    MaintenanceInfo.Status = ProcessingStatus.Success;
                    MaintenanceInfo.LastMessage = "Database " + databaseName + " deleted successfully";
                    mLogger.Log("Database " + databaseName + " deleted successfully");
                }
                else
                {
                    MaintenanceInfo.Status = ProcessingStatus.Failed;
                    MaintenanceInfo.LastMessage = "Did not managed to delete " + databaseName;
                    this.mLogger.Log("Did not managed to delete " + databaseName);
                }


            }
            catch (Exception ex)
            {
                this.mLogger.Log("Error did not managed to delete the database." + ex.Message);
                MaintenanceInfo.LastMessage = "Error did not managed to delete the database." + ex.Message;
                MaintenanceInfo.Status = ProcessingStatus.Failed;
            }
        }

        /// <summary>
        /// Reports presence rather than deleting anything: isDbDeleted here records that the name
        /// is registered, and isFileDeleted that both files exist. DbExist becomes true only when
        /// all three hold, so a registered database missing its log file counts as absent. Status
        /// is Success either way and Failed only on an exception.
        /// </summary>
        private void InternalCheckCustomDatabaseExist(string connectionString, CustomDatabase db)
        {
            var isDbDeleted = false;
            var isFileDeleted = false;
            try
            {
                string databaseName = db.DatabaseName;
                string path = db.DatabaseFilePathWithExtension;
                string logFilePathWithExtension = db.DatabaseLogFilePathWithExtension;
                mLogger.Log("Checking database for " + databaseName);

                if (CheckIfDatabaseExists(connectionString, databaseName))
                {
                    isDbDeleted = true;
                    this.mLogger.Log("Database name " + databaseName + " exist");
                }
                else
                {
                    this.mLogger.Log("Database name " + databaseName + " does not exist");
                    isDbDeleted = false;
                }

                // Both files must exist here, whereas the removal path acts when either file
                // exists.
                if (System.IO.File.Exists(path) && System.IO.File.Exists(logFilePathWithExtension))
                {
                    isFileDeleted = true;
                    this.mLogger.Log("Database files exist");
                }
                else
                {
                    this.mLogger.Log("Database files does not exist");
                    isFileDeleted = false;
                }

                if (isFileDeleted & isDbDeleted)
                {
                    this.mLogger.Log("Database " + databaseName + " already exist LocalDb");
                    MaintenanceInfo.LastMessage = "Database " + databaseName + " already exist in LocalDb";
                    MaintenanceInfo.Status = ProcessingStatus.Success;
                    MaintenanceInfo.DbExist = true;
                }
                else
                {
                    this.mLogger.Log("Database " + databaseName + " did not exist LocalDb");
                    MaintenanceInfo.LastMessage = "Database " + databaseName + " did not exist in LocalDb";
                    MaintenanceInfo.Status = ProcessingStatus.Success;
                    MaintenanceInfo.DbExist = false;
                }


            }
            catch (Exception ex)
            {
                this.mLogger.Log("Error did not managed to check the database. " + ex.Message);
                MaintenanceInfo.LastMessage = "Error did not managed to delete and create database. " + ex.Message;
                MaintenanceInfo.Status = ProcessingStatus.Failed;
            }
        }

        /// <summary>
        /// Makes up to five attempts. Each IOException, such as a file still held by the server, is
        /// logged and followed by a two second pause, including after the last attempt, so a file
        /// that stays locked costs about ten seconds before false is returned. A data file removed
        /// in an earlier attempt is skipped on later ones by its Exists check.
        /// </summary>
        private bool DeleteFilesWithRetry(string dataFilePath, string logFilePath)
        {
            int maxRetries = 5;
            int delayBetweenRetries = 2000; // Milliseconds

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    // Attempt to delete the database file
                    if (System.IO.File.Exists(dataFilePath))
                    {
                        System.IO.File.Delete(dataFilePath);
                    }
                    // Attempt to delete the log file
                    if (System.IO.File.Exists(logFilePath))
                    {
                        System.IO.File.Delete(logFilePath);
                    }
                    return true; // Files deleted successfully
                }
                catch (System.IO.IOException ex)
                {
                    this.mLogger.Log("IOException occurred while trying to delete files: " + ex.Message);
                    // Wait and retry after a delay
                    Thread.Sleep(delayBetweenRetries);
                }
                catch (UnauthorizedAccessException ex)
                {
                    this.mLogger.Log("UnauthorizedAccessException occurred while trying to delete files: " + ex.Message);
                    return false; // Stop retrying in case of unauthorized access
                }
                catch (Exception ex)
                {
                    this.mLogger.Log("Unexpected error occurred while trying to delete files: " + ex.Message);
                    return false; // Abort further retries for unexpected errors
                }
            }

            // If max retries are exhausted without success
            return false;
        }
    }
}
