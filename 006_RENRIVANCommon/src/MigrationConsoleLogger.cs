/*
 * Console ILogger for the migration. Each progress message is printed and then forwarded to
 * ProgressUpdated subscribers with its raw step number. Error messages are only printed.
 */
using System;
using RENRIVAN.DbMigration.Common;

namespace RENRIVAN.Common
{
    public class MigrationConsoleLogger : ILogger
    {
        public event Action<int, string> ProgressUpdated;

        public void Log(string message)
        {
            Console.WriteLine(message);
        }

        public void LogProgress(string message, int step)
        {
            
            // Steps 601–699 and 801–899 print as sub-steps, so 612 shows as "6.12" and 805 as
            // "8.5". Exactly 600, 700 or 800 print unchanged.
            if (step > 600 && step < 700)
            {
                int n = step % 600;
                string s = string.Format("6.{0}", n);
                Console.WriteLine("Progress (Step " + s + "): " + message);
            } else if (step > 800 && step < 900)
            {
                int n = step % 800;
                string s = string.Format("8.{0}", n);
                Console.WriteLine("Progress (Step " + s + "): " + message);
            } else
            {
                Console.WriteLine(string.Format("Progress (Step {0}): {1}", step, message));
            }
            
            // Subscribers get the original integer step, not the "6.n" text.
            OnProgressUpdated(step, message);
        }

        public void LogError(string errorMessage, int step)
        {
            Console.WriteLine(string.Format("Error at Step {0}: {1}", step, errorMessage));
        }

        protected virtual void OnProgressUpdated(int step, string message)
        {
            ProgressUpdated?.Invoke(step, message);
        }
    }
}
