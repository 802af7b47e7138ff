/*
 * Provides static helpers that pass messages to this class's log4net logger: WriteLog at Debug
 * level and WriteInfo at Info level. Whether either appears depends on the log4net configuration
 * for that logger.
 */
using System.Reflection;
using log4net;
using log4net.Appender;
using IXVEVO.SmartHealthLib.Utils;
using System.Security;

namespace IXVEVO.SmartHealthLib
{
    public class LogWrapper
    {
        #region public methods
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object padlock = new object();

        /// <summary>
        /// Defaults to false and can be set from anywhere, while the log file properties have
        /// private setters.
        /// </summary>
        public static bool RedirectToConsole { get; set; } = false;
        public static string LogFileName { get; private set; }

        #region public methods
        private static void SetLogFileNameAndPath()
        {
        }

        public static string LogFileFolder { get; private set; }
        public static string LogFileAbsolutePath { get; private set; }
        
        public static void WriteLog(string logEntry)
        {
            LOG.Debug(logEntry);
        }

        public static void WriteInfo(string logEntry)
        {
            LOG.Info(logEntry);
        }
        #endregion
        #endregion
    }
}
