/*
 * Holds one process-wide logger; GetLogger returns null until Initialize has run.
 */
namespace RENRIVAN.DbMigration.Common
{
	internal static class LoggerManager
	{
		private static ILogger _logger;

		public static void Initialize(ILogger logger)
		{
			_logger = logger;
		}

		public static ILogger GetLogger()
		{
			return _logger;
		}
	}

}
