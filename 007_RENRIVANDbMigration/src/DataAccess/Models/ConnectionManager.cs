/*
 * Builds the connection-string objects for migration, verification and maintenance from a
 * BaseMigrationInfo whose Path is the database directory. All three go through
 * CreateBaseConnectionString. It requires the default SQL CE file in that directory and a name
 * from imagedb.xml, and throws ArgumentException otherwise. It then fills the shared fields.
 * Migration targets the LocalDB server, while verification attaches the .mdf file in the same
 * directory. GetVerificationConnectionStringFrom derives a verification string from an
 * already-built migration string without touching the disk.
 */
using System;
using RENRIVAN.DbMigration.Common;

namespace RENRIVAN.DbMigration.DataAccess.Models
{
    internal class ConnectionManager
    {
        /// <summary>
        /// Captured at type initialization, so the logger must be set in LoggerManager before this
        /// class is first used.
        /// </summary>
        private static ILogger mLogger { get; } = LoggerManager.GetLogger();
        /// <summary>
        /// Fills the object passed in and returns that same instance, which lets each caller cast
        /// the result back to the subtype it supplied.
        /// </summary>
        private static BaseConnectionString CreateBaseConnectionString(
            BaseConnectionString baseMigrationConnectionString,
            BaseMigrationInfo baseMigrationInfo)
        {
            // ArgumentNullException's single-string constructor takes a parameter name, so this
            // text lands in ParamName rather than Message.
            if (string.IsNullOrEmpty(baseMigrationInfo.Path))
                throw new ArgumentNullException("Path can not be null or empty! " + baseMigrationInfo.Path);

            // Joined with a literal backslash: C:\images\set1 becomes C:\images\set1\ followed by
            // the default .sdf name. A Path ending in a separator gets a doubled one.
            baseMigrationConnectionString.SourceDatabaseFilePath = $"{baseMigrationInfo.Path}\\{DefaultSettings.MsSqlCeDefaultDatabaseName}";

            if (!System.IO.File.Exists(baseMigrationConnectionString.SourceDatabaseFilePath))
            {
                mLogger.Log("Migration ConnectionnString Error: Database file does not exist! " + baseMigrationConnectionString.SourceDatabaseFilePath);
                throw new ArgumentException("Migration ConnectionnString Error: Database file does not exist! " + baseMigrationConnectionString.SourceDatabaseFilePath);
            }

            // Checked after the file test, so a missing .sdf is reported before a missing or
            // unreadable XML name.
            var databaseName = Common.XmlImageDbReader.GetDatabaseNameFromXML(baseMigrationInfo);
            if (string.IsNullOrEmpty(databaseName))
            {
                mLogger.Log("Did not managed to read database name!!");
                throw new ArgumentException("Did not managed to read database name!!");
            }

            baseMigrationConnectionString.DatabaseName = databaseName;
            baseMigrationConnectionString.DatabasePath = baseMigrationInfo.Path;
            baseMigrationConnectionString.LocalDbConnectionString = DefaultSettings.LocalDbConnectionString;
            baseMigrationConnectionString.SourceDatabaseFileName = DefaultSettings.MsSqlCeDefaultDatabaseName;
            baseMigrationConnectionString.DatabaseFileNameWithoutExtension = DefaultSettings.DatabaseFileName;
            return baseMigrationConnectionString;
        }
        public static MigrationConnectionString CreateMigrationConnectionnString(BaseMigrationInfo baseMigrationInfo)
        {
            var preMigrationConnectionString = new MigrationConnectionString();
            var migrationConnectionString = new MigrationConnectionString();

            // The cast holds because the instance passed in is a MigrationConnectionString and is
            // returned unchanged.
            migrationConnectionString = (MigrationConnectionString)CreateBaseConnectionString(preMigrationConnectionString, baseMigrationInfo);
            if (migrationConnectionString != null)
            {
                // The source is the SQL CE file found above.
                migrationConnectionString.SourceConnectionString = $"Data Source={migrationConnectionString.SourceDatabaseFilePath};Persist Security Info=False;";
                // The destination is the server-level LocalDB string with no database named, the
                // same value as LocalDbConnectionString.
                migrationConnectionString.DestinationConnectionString = DefaultSettings.LocalDbConnectionString;
                return migrationConnectionString;
            }
            else
            {
                throw new ArgumentException("Not enugh data to make ConnectionString");
            }
        }
        public static VerificationConnectionString CreateVerificationConnectionnString(BaseMigrationInfo baseMigrationInfo)
        {
            var preMigrationConnectionString = new VerificationConnectionString();
            var varifyConnectionString  = new VerificationConnectionString();

            varifyConnectionString = (VerificationConnectionString)CreateBaseConnectionString(preMigrationConnectionString, baseMigrationInfo);
            if (varifyConnectionString != null)
            {
                // The target .mdf sits in the same directory as the source .sdf.
                varifyConnectionString.DestinationDatabaseFilePath = $"{baseMigrationInfo.Path}\\{DefaultSettings.MsSqlLocalDbDefaultDatabaseName}";

                varifyConnectionString.SourceConnectionString = $"Data Source={varifyConnectionString.SourceDatabaseFilePath};Persist Security Info=False;";
                // AttachDbFilename points LocalDB at the migrated .mdf file, so verification reads
                // that file directly.
                varifyConnectionString.DestinationConnectionString = $"Data Source = {DefaultSettings.LocalDbServerName}; AttachDbFilename = {varifyConnectionString.DestinationDatabaseFilePath}; Integrated Security = True";
                varifyConnectionString.LocalDbConnectionString = DefaultSettings.LocalDbConnectionString;
                return varifyConnectionString;
            }
            else
            {
                throw new ArgumentException("Not enugh data to make ConnectionString");
            }
        }
        /// <summary>
        /// Maintenance needs only the shared fields; no source or destination strings are set.
        /// </summary>
        public static MaintenanceConnectionString CreateMaintenanceConnectionString(BaseMigrationInfo baseMigrationInfo)
        {
            var maintenanceConnectionString = new MaintenanceConnectionString();
            var maintenanceConString = new MaintenanceConnectionString();

            maintenanceConString = (MaintenanceConnectionString)CreateBaseConnectionString(maintenanceConnectionString, baseMigrationInfo);
            if (maintenanceConString != null)
            {
                return maintenanceConString;
            }
            else
            {
                throw new ArgumentException("Not enugh data to make ConnectionString");
            }
        }
        /// <summary>
        /// Copies the shared fields and builds the destination from DatabasePath, e.g.
        /// C:\images\set1 gives C:\images\set1\ followed by the default .mdf name. Nothing is
        /// checked on disk, and an unfilled input yields paths starting with a backslash.
        /// </summary>
        public static VerificationConnectionString GetVerificationConnectionStringFrom(MigrationConnectionString migrationConnectionString)
        {
            return new VerificationConnectionString
            {
                //parameters
                DatabasePath = migrationConnectionString.DatabasePath,
                DatabaseName = migrationConnectionString.DatabaseName,
                SourceDatabaseFileName = migrationConnectionString.SourceDatabaseFileName,
                DatabaseFileNameWithoutExtension = migrationConnectionString.DatabaseFileNameWithoutExtension,
                //properties
                SourceDatabaseFilePath =migrationConnectionString.SourceDatabaseFilePath,
                LocalDbConnectionString = migrationConnectionString.LocalDbConnectionString,
                SourceConnectionString = migrationConnectionString.SourceConnectionString,
                DestinationDatabaseFilePath = $"{migrationConnectionString.DatabasePath}\\{DefaultSettings.MsSqlLocalDbDefaultDatabaseName}",
                DestinationConnectionString = $"Data Source = {DefaultSettings.LocalDbServerName}; AttachDbFilename = {migrationConnectionString.DatabasePath}\\{DefaultSettings.MsSqlLocalDbDefaultDatabaseName}; Integrated Security = True"
            };
        }
    }
}
