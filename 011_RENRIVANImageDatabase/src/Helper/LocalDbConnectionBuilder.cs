namespace RENRIVAN.ImageDatabase.Helper
{
    /// <summary>
    /// A builder class responsible for helping to construct LocalDB specific connection strings.
    /// All methods are static as state does not need to be maintained as strings are just constructs.
    /// All common connections builds have own methods for free of use.
    /// </summary>
    public class LocalDbConnectionBuilder
    {
        #region private fields

        // 1000 max pool size
        private static int maxPoolSize = 1000;

        // 100 seconds connect timeout to the local DB
        private static int connectTimeout = 100;
        #endregion

        /// <summary>
        /// Builds a connection string for the given database attached file using the path
        /// where the actual Database folder resides
        /// </summary>
        /// <returns>connection string for the database</returns>
        public static string GetAtachedDatabaseConnectionStringForPath(string databasePath)
        {
            string connectionStr = string.Empty;
            if (!string.IsNullOrEmpty(databasePath)) 
            {
                string dbPath = databasePath + "\\Database\\" + ImageDB.DatabaseFileName;
                bool integratedSecurity = true;
                var dataSource = @"(LocalDB)\RenrivanLocalDb";
                connectionStr = "Data Source=" + dataSource + ";" +
                             @"AttachDbFilename=" + dbPath + ";" +
                             $"Integrated Security={integratedSecurity};" +
                             $"Max Pool Size={maxPoolSize};" +
                             $"Connect Timeout={connectTimeout}";
            }
            return connectionStr;
        }

        public static string GetTheNewCreatedLocalDbConnectionString(string path)
        {
            var dbPath = path;
            bool integratedSecurity = true;
            var dataSource = @"(LocalDB)\RenrivanLocalDb";
            return "Data Source=" + dataSource + ";" +
                         @"AttachDbFilename=""" + dbPath + @""";" +
                         $"Integrated Security={integratedSecurity};" +
                        $"Max Pool Size={maxPoolSize};" +
                        $"Connect Timeout={connectTimeout}";
        }

        public static string GetLocalDbInitialConnectionString(string dbName)
        {
            bool integratedSecurity = true;
            var dataSource = @"(LocalDB)\RenrivanLocalDb";
            return "Data Source=" + dataSource + ";" +
                @"Initial Catalog=""" + dbName + @""";" +
                $"Integrated Security={integratedSecurity};" +
                $"Max Pool Size={maxPoolSize};" +
                $"Connect Timeout={connectTimeout}";
        }

        // Returns a default connection that will work for all ADS files when
        // the secified file has already been attached.
        public static string GetLocalDbConnectionString()
        {
            int maxPoolSize = 1000;
            int connectTimeout = 100;
            bool integratedSecurity = true;
            var dataSource = @"(LocalDB)\RenrivanLocalDb";

            return "Data Source=" + dataSource + ";" +
                $"Integrated Security={integratedSecurity};" +
                $"Max Pool Size={maxPoolSize};" +
                $"Connect Timeout={connectTimeout}";
        }
    }
}
