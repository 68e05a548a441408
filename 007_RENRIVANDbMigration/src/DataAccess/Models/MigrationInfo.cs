/*
 * Per-run state objects that share a path, a last message and a status starting at NotStarted.
 * VerificationInfo adds its own status and message so the verification outcome is tracked apart
 * from the migration one. MaintenanceInfo adds a DbExist flag that starts false.
 */
using System;

namespace RENRIVAN.DbMigration.DataAccess.Models
{

    internal abstract class BaseMigrationInfo
    {
        public BaseMigrationInfo(string dbPath)
        {
            // Only null is rejected here; an empty path passes and is refused later by
            // ConnectionManager.
            this.Path = dbPath ?? throw new ArgumentException("The pathe can not be null");
            this.Status = ProcessingStatus.NotStarted;
            this.LastMessage = string.Empty;
        }
        public string Path { get; private set; }
        public string LastMessage { get; set; }
        public ProcessingStatus Status { get; set; }
    }
    internal class MigrationInfo : BaseMigrationInfo
    {
        public MigrationInfo(string dbPath)
            : base(dbPath)            
        {
        }        
    }

    internal class VerificationInfo : BaseMigrationInfo
    {
        public VerificationInfo(string dbPath)
            : base(dbPath)
        {
            VerificationStatus = ProcessingStatus.NotStarted;
            VarificationLastMessage = string.Empty;
        }
        public string VarificationLastMessage { get; set; }        
        public ProcessingStatus VerificationStatus { get; set; }

        /// <summary>
        /// Carries over the migration's status and message, so the verification run keeps the
        /// migration outcome while its own fields restart at NotStarted.
        /// </summary>
        public VerificationInfo(BaseMigrationInfo migrationInfo)
            : base(migrationInfo.Path)
        {
            this.VerificationStatus = ProcessingStatus.NotStarted;
            this.VarificationLastMessage = string.Empty;
            this.LastMessage = migrationInfo.LastMessage;
            this.Status = migrationInfo.Status;
        }
    }
    internal class MaintenanceInfo : BaseMigrationInfo
    {
        public bool DbExist { get; set; }
        public MaintenanceInfo(string dbPath)
            : base(dbPath)
        {
            DbExist = false;
        }

        /// <summary>
        /// Takes only the path from the source; its status and message restart at their defaults.
        /// </summary>
        public MaintenanceInfo(BaseMigrationInfo migrationInfo)
            : base(migrationInfo.Path)
        {
            DbExist = false;
        }
    }
}
