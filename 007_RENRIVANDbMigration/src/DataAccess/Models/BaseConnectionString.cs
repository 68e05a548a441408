using System;

namespace RENRIVAN.DbMigration.DataAccess.Models
{

    /// <summary>
    /// Connection and path settings. Clone is a shallow copy, which is sufficient because every
    /// property is a string.
    /// </summary>
    internal abstract class BaseConnectionString : ICloneable
    {
        /// <summary>
        /// Gets or sets the file path of the database. 
        /// </summary>
        public string DatabasePath { get; set; }

        /// <summary>
        /// Gets or sets the name of the database. 
        /// This is typically the logical name of the database within the database server.
        /// </summary>
        public string DatabaseName { get; set; }       

        /// <summary>
        /// Gets or sets the file name of the source database, which could be used for migration or import purposes.
        /// </summary>
        public string SourceDatabaseFileName { get; set; }
        /// <summary>
        /// Gets or sets the database file name without its extension.
        /// </summary>
        public string DatabaseFileNameWithoutExtension { get; set; }

        /// <summary>
        /// Gets or sets the file path of the source database, which indicates the original location of the database for migration or import purposes.
        /// </summary>
        public string SourceDatabaseFilePath { get; set; }

        /// <summary>
        /// Local db conector used to connect and create destination database.
        /// </summary>        
        public string LocalDbConnectionString { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    internal class MigrationConnectionString : BaseConnectionString
    {
        /// <summary>
        /// Gets or sets the connection string used to connect to the source database.
        /// </summary>
        public string SourceConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the connection string used to connect to the destination database.
        /// </summary>
        public string DestinationConnectionString { get; set; }

        /// <summary>
        /// Hides the base Clone rather than overriding it. Calling through a BaseConnectionString
        /// reference uses the base method, which still copies all derived fields since
        /// MemberwiseClone copies the runtime type.
        /// </summary>
        public new object Clone()
        {
            return MemberwiseClone();
        }
    }

    internal class VerificationConnectionString : BaseConnectionString
    {
        /// <summary>
        /// Gets or sets the connection string used to connect to the source database.
        /// </summary>
        public string SourceConnectionString { get; set; }

        /// <summary>
        /// Gets or sets the connection string used to connect to the destination database.
        /// </summary>
        public string DestinationConnectionString { get; set; }

        /// <summary>
        /// Used for verification against the migrated database file.
        /// </summary>
        public string DestinationDatabaseFilePath { get; set; }

        public new object Clone()
        {
            return MemberwiseClone();
        }
    }


    /// <summary>
    /// Adds no fields. It exists as a separate type for the maintenance operations.
    /// </summary>
    internal class MaintenanceConnectionString : BaseConnectionString
    {
        public new object Clone()
        {
            return MemberwiseClone();
        }
    }
}
