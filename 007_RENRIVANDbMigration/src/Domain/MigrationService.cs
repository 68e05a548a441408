using RENRIVAN.DbMigration.DataAccess.Models;
using RENRIVAN.DbMigration.DataAccess.Repositories;
using RENRIVAN.DbMigration.DataAccess.Verification;

namespace RENRIVAN.DbMigration.Domain
{
    /// <summary>
    /// Runs each job on a repository built for the request's folder and hands back the status and
    /// message the repository recorded on its info object. A repository that cannot be built for
    /// the folder (no .sdf, no database name) throws to the caller.
    /// </summary>
    internal class MigrationService : IMigrationService
    {
        /// <summary>
        /// Copies the SqlCe database into LocalDB; with DoVerify the copy is then checked table by
        /// table, and the verification decides the outcome.
        /// </summary>
        public MigrationResponse MigrateDatabaseByDbPath(MigrationRequest migrationRequest)
        {
            var migrationInfo = new MigrationInfo(migrationRequest.Path);
            IMigrationRepositoryBase repository = new IterativeMigrationRepository(migrationInfo);
            var migrated = repository.MigrateSqlCeData();

            var response = new MigrationResponse
            {
                Succeeded = migrated && migrationInfo.Status == ProcessingStatus.Success,
                LastMessage = migrationInfo.LastMessage
            };
            if (response.Succeeded && migrationRequest.DoVerify)
            {
                var verificationInfo = new VerificationInfo(migrationInfo);
                IVerifierRepository verifier = new VerifierRepository(verificationInfo);
                verifier.DoVerifyDatabaseContent();
                response.Succeeded = verificationInfo.VerificationStatus == ProcessingStatus.Success;
                response.LastMessage = verificationInfo.VarificationLastMessage;
            }
            return response;
        }

        public MigrationResponse DeleteDatabase(MigrationRequest migrationRequest)
        {
            var maintenanceInfo = new MaintenanceInfo(migrationRequest.Path);
            IMaintenanceRepository repository = new MaintenanceRepository(maintenanceInfo);
            repository.DeleteCustomDatabase();
            return GetResponse(maintenanceInfo);
        }

        public MigrationResponse CheckDatabaseExists(MigrationRequest migrationRequest)
        {
            var maintenanceInfo = new MaintenanceInfo(migrationRequest.Path);
            IMaintenanceRepository repository = new MaintenanceRepository(maintenanceInfo);
            repository.CheckCustomDatabaseExist();
            return GetResponse(maintenanceInfo);
        }

        private static MigrationResponse GetResponse(MaintenanceInfo maintenanceInfo)
        {
            return new MigrationResponse
            {
                Succeeded = maintenanceInfo.Status == ProcessingStatus.Success,
                LastMessage = maintenanceInfo.LastMessage,
                DbExist = maintenanceInfo.DbExist
            };
        }
    }
}
