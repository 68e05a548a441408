namespace RENRIVAN.DbMigration.Domain
{
    /// <summary>
    /// Path is the folder that holds the .sdf file; DoVerify asks for a content check after the copy.
    /// </summary>
    internal class MigrationRequest
    {
        public string Path { get; }
        public bool DoVerify { get; }

        public MigrationRequest(string path, bool doVerify)
        {
            Path = path;
            DoVerify = doVerify;
        }
    }
}
