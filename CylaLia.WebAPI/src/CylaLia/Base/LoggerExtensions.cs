using System;
using NLog;

namespace CylaLia.Base
{
    public static class LoggerExtensions
    {
        /// Logs the exception at error level and gives it back (to throw).
        public static Exception LogException(this Logger logger, Exception ex)
        {
            logger.Error(ex, ex.Message);
            return ex;
        }
    }
}
