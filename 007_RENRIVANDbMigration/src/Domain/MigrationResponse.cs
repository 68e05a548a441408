namespace RENRIVAN.DbMigration.Domain
{
    /// <summary>
    /// Outcome of one migration service call, taken over from the info object the repository filled.
    /// </summary>
    internal class MigrationResponse
    {
        public bool Succeeded { get; set; }
        public string LastMessage { get; set; } = string.Empty;
        public bool DbExist { get; set; }
    }
}
