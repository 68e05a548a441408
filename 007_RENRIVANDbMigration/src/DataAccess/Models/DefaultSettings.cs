/*
 * Fixed names for the SQL CE source file, the LocalDB target file, the instance and the server.
 * The const connection string and LocalDbServerName repeat the instance name and must change
 * together with LocalDbInstanceName.
 */
namespace RENRIVAN.DbMigration.DataAccess.Models
{
    internal class DefaultSettings
    {
        public const string LocalDbConnectionString = "Data Source=(LocalDB)\\RenrivanLocalDb;Integrated Security=True";
        public static string MsSqlCeDefaultDatabaseName { get; private set; } = "phidbdata.sdf";
        public static string MsSqlLocalDbDefaultDatabaseName { get; private set; } = "phidbdata.mdf";
        public static string LocalDbServerName { get; private set; } = "(LocalDb)\\RenrivanLocalDb";
        public static string LocalDbInstanceName { get; private set; } = "RenrivanLocalDb";
        public static string DatabaseFileName { get; private set; } = "phidbdata";
    }
}
