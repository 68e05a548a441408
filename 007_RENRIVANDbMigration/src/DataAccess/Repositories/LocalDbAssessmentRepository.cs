using RENRIVAN.DbMigration.DataAccess.Models;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    /// <summary>
    /// Gets the LocalDB instance the migration works on ready before a migration starts.
    /// </summary>
    internal class LocalDbAssessmentRepository
    {
        /// <summary>
        /// True when the instance answers or was created now.
        /// </summary>
        public static bool DoPrepareLocalDb()
        {
            return DatabaseInstanceFactory.Instance.CheckAndCreateLocalDbInstance(DefaultSettings.LocalDbInstanceName);
        }
    }
}
