/*
 * Run states; every BaseMigrationInfo constructor starts at NotStarted.
 */
namespace RENRIVAN.DbMigration.DataAccess.Models
{
    internal enum ProcessingStatus
    {
        Success,
        Failed,
        Processing,
        NotStarted
    }
}
