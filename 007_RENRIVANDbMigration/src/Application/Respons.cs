namespace RENRIVAN.DbMigration.Application
{
    /// <summary>
    /// Starts as not succeeded and DbExist false until a service call fills it in.
    /// </summary>
    public class Respons
    {
        public string Path { get; }

        // Public settable property with a common initialization
        public string Message { get; set; }
        // Public settable property with a common initialization
        public bool Succeeded { get; set; }

        // Public settable property with a common initialization
        public bool DbExist { get; set; }

        // Constructor to initialize common properties
        public Respons(string path)
        {
            Path = path;
            Message = string.Empty;
            Succeeded = false;
            DbExist = false;
        }
    }
}
