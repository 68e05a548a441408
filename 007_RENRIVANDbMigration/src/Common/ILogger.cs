/*
 * Logging contract; the step number lets implementations prefix progress and errors.
 */
namespace RENRIVAN.DbMigration.Common
{
    public interface ILogger
    {
        void Log(string message);
        void LogProgress(string message, int step);
        void LogError(string errorMessage, int step);
    }
}
