/*
 * Checks whether a SQL Server LocalDB instance accepts connections and, when it does not, creates
 * it by running the SqlLocalDB.exe command-line tool. CheckAndCreateLocalDbInstance builds a
 * LocalDB connection string for the name and tries to open it; it starts the create process only
 * if that open fails. Both paths log their outcome and report success as a bool. One shared object
 * is exposed through the static Instance field.
 */
using System.Diagnostics;
using System.Data.SqlClient;
using System;
using RENRIVAN.DbMigration.Common;
using RENRIVAN.DbMigration.DataAccess.Models;

namespace RENRIVAN.DbMigration.DataAccess.Repositories
{
    internal class DatabaseInstanceFactory
    {
        private readonly string defaultInstanceName = DefaultSettings.LocalDbInstanceName;
        /// <summary>
        /// Used when no instance name is given. A name such as Foo produces Data
        /// Source=(LocalDB)\Foo;Integrated Security=True; in the same pattern.
        /// </summary>
        private readonly string defaultConnectionString = $@"Data Source=(LocalDB)\{DefaultSettings.LocalDbInstanceName};Integrated Security=True;";
        private ILogger mLogger { get; } = LoggerManager.GetLogger();
        private DatabaseInstanceFactory()
        {
        }

        /// <summary>
        /// The private constructor means callers reach the factory only through this shared object.
        /// </summary>
        public static DatabaseInstanceFactory Instance = new DatabaseInstanceFactory();
        private void CreateInstace(string instanceName)
        {
            CreateInstaceViaProcess(instanceName);
        }

        /// <summary>
        /// Returns true when the instance already accepts a connection or has just been created,
        /// false otherwise. An exception not handled further down is written to both the console
        /// and the logger and becomes false.
        /// </summary>
        public bool CheckAndCreateLocalDbInstance(string instanceName = "RenrivanLocalDb")
        {
            try
            {
                var instanceConnectionString = GetDbInstanceConnectionString(instanceName);
                if (CheckIfLocalDbExists(instanceConnectionString))
                {
                    mLogger.Log("LocalDB instance '" + instanceName + "' exists. Continuing...");
                    return true;
                }
                else
                {
                    // The requested instance name is passed to CreateInstaceViaProcess, which
                    // creates that instance.
                    return CreateInstaceViaProcess(instanceName) ;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed creating localdb instance {instanceName}: " + ex.Message);
                mLogger.Log($"Failed creating localdb instance {instanceName}: " + ex.Message);
                return false;
            }
            
        }
       

        /// <summary>
        /// Returns connection string of specific DB instance
        /// Connection string has this syntax:  Data Source=(LocalDB)\InstanceName;Integrated Security=True;
        /// </summary>
        /// <param name="instanceName"></param>
        /// <returns></returns>
        private string GetDbInstanceConnectionString(string instanceName)
        {
            mLogger.Log("Creating LocalDb Instance Connection String");
            // A null or empty name falls back to the default instance connection string built from
            // DefaultSettings.
            if (!String.IsNullOrEmpty(instanceName))
            {
                return $@"Data Source=(LocalDB)\{instanceName};Integrated Security=True;";
            }
            else
            {
                //use default database connection
                return defaultConnectionString;
            }
        }

        /// <summary>
        /// Existence is judged by a successful Open. Any SqlException counts as "does not exist",
        /// including a timeout or a login failure on an instance that is there; other exception
        /// types propagate to the caller's catch.
        /// </summary>
        private bool CheckIfLocalDbExists(string connectionString)
        {
            try
            {
                using(var connection=new SqlConnection(connectionString))
                {
                    connection.Open();
                    return true;
                }
            }
            catch (SqlException)
            {
                // Connection string does not exist.
                return false;
            }
        }

        private bool CreateInstaceViaProcess(string instanceName)
        {

            // Uses the same fallback as GetDbInstanceConnectionString, so both methods agree on
            // which instance a null or empty name means.
            var dbInstanceName = String.IsNullOrEmpty(instanceName) ? defaultInstanceName : instanceName;

            // The name is quoted so a name with spaces stays one argument, e.g. create "My Db".
            var arguments = $"create \"{dbInstanceName}\"";
            // Output and error are redirected so the error text can be logged, and redirection
            // requires UseShellExecute to be false. If the tool cannot be started, Start throws
            // and the catch returns false.
            var startInfo = new ProcessStartInfo
            {
                FileName = "SqlLocalDB.exe",
                Arguments = arguments,
                RedirectStandardOutput = true,
                 RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                using (var process = new Process())
                {
                    process.StartInfo = startInfo;
                    process.Start();
                    process.WaitForExit();
                    var stdOut = process.StandardOutput.ReadToEnd();
                    var stdError = process.StandardError.ReadToEnd();
                     var processErrorMessage = String.Empty;

                if (!String.IsNullOrEmpty(stdError))
                {
                    processErrorMessage = stdError;
                }
                    // Success is decided by the exit code alone. Error text only feeds the failure
                    // log, so exit code 0 counts as created even when something was written to the
                    // error stream.
                    if (process.ExitCode == 0)
                    {
                        mLogger.Log($"LocalDB instance {dbInstanceName} created successfully.");
                        return true;
                    }
                    else
                    {

                        mLogger.Log($"Failed creating LocalDB instance. Error: " + processErrorMessage);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed creating localdb instance {dbInstanceName}: " + ex.Message);
                mLogger.Log($"Failed creating localdb instance {dbInstanceName}: " + ex.Message);
                return false;
            }
           
        }
    }
}
