/*
 * Adds the SQL CE data copy to inherited LocalDB operations.
 */
namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    internal interface IMigrationRepositoryBase : ILocalDbOperationRepository
    {
        bool MigrateSqlCeData();
    }
}
