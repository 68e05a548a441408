/*
 * Shared base for database operations: it turns a migration, verification or maintenance settings
 * object into connection strings and a CustomDatabase description. The constructor gets a logger,
 * then runs PrepareConnectionString, whose result is stored in IsReadyForDbOperation for derived
 * classes to check before any work. PrepareConnectionString picks a ConnectionManager factory by
 * the runtime type of the settings object and copies the resulting source, LocalDB and destination
 * strings into public properties. It then calls PrepareCustomeDatabase to record the database name
 * and file path.
 */
using System;
using RENRIVAN.DbMigration.DataAccess.Models;
using RENRIVAN.DbMigration.Common;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    internal abstract class DatabasePreparationBase
    {
        private CustomDatabase mCustomDb;
        public ILogger mLogger { get; private set; }
        /// <summary>
        /// mLogger is assigned before PrepareConnectionString because that method logs. Exceptions
        /// from the connection factories are rethrown, so this constructor can throw.
        /// </summary>
        public DatabasePreparationBase(BaseMigrationInfo baseMigrationInfo)
        {
            mLogger = LoggerManager.GetLogger();
            IsReadyForDbOperation= PrepareConnectionString(baseMigrationInfo);
        }

        /// <summary>
        /// False means the connection string properties cannot be relied on: the settings were null
        /// or of an unrecognised type, or the factory returned null.
        /// </summary>
        protected bool IsReadyForDbOperation { get; private set; }

        protected MigrationConnectionString MigrationConnectionString { get; private set; }
        protected MaintenanceConnectionString MaintenanceConnectionString { get; private set; }
        protected VerificationConnectionString VerificationConnectionString { get; private set; }

        /// <summary>
        /// Filled from whichever connection string object matched the settings type. For
        /// maintenance only LocalDbConnectionString is filled; the source and destination strings
        /// stay null.
        /// </summary>
        public string SourceDbConnectionString { get; private set; }
        public string LocalDbConnectionString { get; private set; }
        public string DestinationDbConnectionString { get; private set; }

        /// <summary>
        /// At most one of MigrationInfo, VerificationInfo and MaintenanceInfo is set, matching the
        /// runtime type of the settings passed to the constructor.
        /// </summary>
        public MigrationInfo MigrationInfo { get; private set; }
        public VerificationInfo VerificationInfo { get;private set; }

        public MaintenanceInfo MaintenanceInfo { get; private set; }

        /// <summary>
        /// Returns true only when a connection string object was created for the settings. A
        /// settings object of none of the three types leaves everything null and returns false
        /// without logging.
        /// </summary>
        private bool PrepareConnectionString(BaseMigrationInfo dbMigrationInfo)
        {

            bool prepareStatus = false;
            try
            {
                mLogger.Log("Preparing connection strings");
                if (dbMigrationInfo != null)
                {
                    //check type of migration and use info accordingly. 
                    if (dbMigrationInfo is MigrationInfo)
                    {
                        MigrationConnectionString = ConnectionManager.CreateMigrationConnectionnString(dbMigrationInfo);
                        // MigrationInfo is stored before the null check, so it can be non-null
                        // while IsReadyForDbOperation is false.
                        this.MigrationInfo = dbMigrationInfo as MigrationInfo;
                        if(MigrationConnectionString!=null)
                        {
                            PrepareCustomeDatabase(MigrationConnectionString);
                            this.SourceDbConnectionString = MigrationConnectionString.SourceConnectionString;
                            this.LocalDbConnectionString = MigrationConnectionString.LocalDbConnectionString;
                            this.DestinationDbConnectionString = MigrationConnectionString.DestinationConnectionString;
                            prepareStatus = true;
                        }
                        else
                        {
                            mLogger.Log("Given data is not enugh for any database operation");
                            prepareStatus = false;
                        }
                       
                    }
                    else if (dbMigrationInfo is VerificationInfo)
                    {
                        if (MigrationConnectionString != null)
                        {
                            this.VerificationInfo = dbMigrationInfo as VerificationInfo;
                            VerificationConnectionString = ConnectionManager.GetVerificationConnectionStringFrom(MigrationConnectionString);
                            this.SourceDbConnectionString = VerificationConnectionString.SourceConnectionString;
                            this.LocalDbConnectionString = VerificationConnectionString.LocalDbConnectionString;
                            this.DestinationDbConnectionString = VerificationConnectionString.DestinationConnectionString;
                            prepareStatus = true;
                        }
                        else if(MigrationConnectionString == null)
                        {
                            // When the verification factory returns null, prepareStatus stays
                            // false and nothing is logged.
                            VerificationConnectionString = ConnectionManager.CreateVerificationConnectionnString(dbMigrationInfo);
                            if(VerificationConnectionString!=null)
                            {
                                VerificationInfo = dbMigrationInfo as VerificationInfo;
                                PrepareCustomeDatabase(VerificationConnectionString);
                                this.SourceDbConnectionString = VerificationConnectionString.SourceConnectionString;
                                this.LocalDbConnectionString = VerificationConnectionString.LocalDbConnectionString;
                                this.DestinationDbConnectionString = VerificationConnectionString.DestinationConnectionString;
                                prepareStatus = true;
                            }
                        }
                        else
                            {
                            mLogger.Log("Given data is not enugh for any database operation");
                            prepareStatus = false;
                        }
                    }
                    else if(dbMigrationInfo is MaintenanceInfo)
                    {
                        MaintenanceConnectionString = ConnectionManager.CreateMaintenanceConnectionString(dbMigrationInfo);
                        if (MaintenanceConnectionString != null)
                        {
                            MaintenanceInfo = dbMigrationInfo as MaintenanceInfo;
                            // Maintenance works on the LocalDB database only, so this is the one
                            // connection string copied.
                            LocalDbConnectionString = MaintenanceConnectionString.LocalDbConnectionString;
                            PrepareCustomeDatabase(MaintenanceConnectionString);
                            prepareStatus = true;
                        }
                        else
                        {
                            mLogger.Log("Given data is not enugh for any database operation");
                            prepareStatus = false;
                        }


                    }

                }
                else
                {
                    

                    mLogger.Log("Given data is not enugh for any database operation");
                    prepareStatus = false;
                }
            }
            catch(Exception)
            {
                prepareStatus = false;
                // throw; rethrows with the original stack trace, so construction fails rather than
                // yielding an object marked not ready.
                throw;
            }
            return prepareStatus;
            
        }

        /// <summary>
        /// Replaced whenever a connection string object is prepared; a caller or derived class can
        /// also assign it directly.
        /// </summary>
        public CustomDatabase CustomDb
        {
            get { return mCustomDb; }
            set { mCustomDb = value; }
        }

        /// <summary>
        /// Copies only DatabasePath and DatabaseName from the connection string object. A new
        /// CustomDatabase replaces any earlier one.
        /// </summary>
        private void PrepareCustomeDatabase(BaseConnectionString connectionString)
        {
            var mdbFilePath = connectionString.DatabasePath;
            var mdbName = connectionString.DatabaseName;

            mCustomDb = new CustomDatabase()
            {
                DatabaseName= mdbName,
                DatabaseFilePath = mdbFilePath
            };
        }


    }

}
