/*
 * Forwards error, warning and info messages to the logger given to Init. While that logger is
 * null, each call drops its message silently.
 */
namespace JalriMex
{
    internal static class LicensingLogger
    {
        private static ILogger s_logger;

        public static void Init(ILogger l)
        {
            s_logger = l;
        }

        internal static void Error(string msg)
        {
            if (s_logger != null)
            {
                s_logger.IError(msg);
            }
        }

        internal static void Warning(string msg)
        {
            if (s_logger != null)
            {
                s_logger.IWarning(msg);
            }
        }

        internal static void Info(string msg)
        {
            if (s_logger != null)
            {
                s_logger.IInfo(msg);
            }
        }
    }
}
