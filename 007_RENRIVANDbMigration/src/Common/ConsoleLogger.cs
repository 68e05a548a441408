/*
 * Writes every log call to standard output and adds a step prefix to progress and error lines,
 * e.g. step 3 gives "Error at Step 3: ...".
 */
using System;

namespace RENRIVAN.DbMigration.Common
{
    internal class ConsoleLogger : ILogger
    {
        public void Log(string message)
        {
            // Log the message to the console
            Console.WriteLine(message);
        }

        public void LogProgress(string message, int step)
        {
            Console.WriteLine($"Progress (Step {step}): {message}");
        }

        public void LogError(string errorMessage, int step)
        {
            Console.WriteLine($"Error at Step {step}: {errorMessage}");
        }
    }
}
