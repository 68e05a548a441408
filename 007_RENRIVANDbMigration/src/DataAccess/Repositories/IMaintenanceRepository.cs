/*
 * Maintenance contract: delete the custom database or check its existence.
 */
namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    internal interface IMaintenanceRepository
    {
        void DeleteCustomDatabase();
        void CheckCustomDatabaseExist();
    }
}
