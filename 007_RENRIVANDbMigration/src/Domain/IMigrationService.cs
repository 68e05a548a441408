/*
 * Domain operations behind ApplicationService. Each takes a MigrationRequest and returns a
 * MigrationResponse, which supplies a message, success and DbExist.
 */
namespace RENRIVAN.DbMigration.Domain
{
    internal interface IMigrationService
    {
        MigrationResponse MigrateDatabaseByDbPath(MigrationRequest migrationRequest);
        MigrationResponse DeleteDatabase(MigrationRequest migrationRequest);
        MigrationResponse CheckDatabaseExists(MigrationRequest migrationRequest);
    }
}
