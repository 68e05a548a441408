/*
 * Reports, as a bool, database availability for a connection string.
 */
namespace RENRIVAN.DbMigration.DataAccess.Verification
{
    internal interface IInspectorRepository
    {
        bool DoVerifyDatabaseAvailability(string connectionString);        
    }
}
