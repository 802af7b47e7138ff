/*
 * Routes this library's log4net output into a named repository configured from an XML resource
 * embedded in an assembly. EnableLog creates or reuses that repository and sets the log directory
 * as a global property. GetLogger hands out loggers from the repository once it exists, or from
 * the default repository before then. Both methods run under one lock, and their failures are
 * swallowed.
 */
using log4net;
using log4net.Repository;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace IXVEVO.NetworkProxy
{
    /// <summary>
    /// IXVEVO.NetworkProxy.LogHelper
    /// </summary>
    [ComVisible(true)]
    public static class LogHelper
    {
        #region Fields

        /// <summary>
        /// Serializes EnableLog and GetLogger, so a logger is never created while the repository is
        /// being set up.
        /// </summary>
        private static readonly object _loggerInstanceMutext = new object();

        internal const string LogRepositoryName = "IXVEVO.NetworkProxy.Repository";

        /// <summary>
        /// Set by EnableLog. A non-null value is what makes GetLogger use the named repository;
        /// loggers taken earlier stay in the default one.
        /// </summary>
        private static ILoggerRepository _logRepo = null;

        #endregion Fields


        /// <summary>
        /// EnableLog() has been use to change capture IXVEVO.NetworkProxy library log information
        /// </summary>
        /// <param name="logDirectory">log folder where all the log file will be create</param>
        public static void EnableLog(DirectoryInfo logDirectory)
        {
            lock (_loggerInstanceMutext)
            {
                try
                {
                    // A null directory throws inside the try, so the catch swallows it and
                    // EnableLog does nothing.
                    if (logDirectory == null)
                        throw new NullReferenceException("Parameter logDirectory value cannot be Null.");

                    var assembly = Assembly.Load(new AssemblyName("HPNetworkProxy"));
                    using (var resourceStream = assembly.GetManifestResourceStream("IXVEVO.NetworkProxy.Resources.log4net_config.xml"))
                    {
                        // Set before Configure, so the global property is in place when the
                        // configuration is read.
                        log4net.GlobalContext.Properties["logFullFileName"] = logDirectory.FullName;

                        // A second EnableLog call reuses and reconfigures the same repository
                        // rather than creating another.
                        _logRepo = GetRepository(LogRepositoryName);
                        if (_logRepo == null)
                        {
                            _logRepo = LogManager.CreateRepository(LogRepositoryName);
                        }

                        log4net.Config.XmlConfigurator.Configure(_logRepo, resourceStream);
                    }

                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// return the Log instance
        /// </summary>
        /// <param name="type">namespace of the class</param>
        /// <returns></returns>
        internal static ILog GetLogger(Type type)
        {
            // Returns null if log4net throws.
            lock (_loggerInstanceMutext)
            {
                ILog log = null;
                try
                {
                    if (_logRepo == null)
                    {
                        log = LogManager.GetLogger(type);
                    }
                    else
                    {
                        log = LogManager.GetLogger(LogRepositoryName, type);
                    }
                }
                catch
                {
                    // ignored
                }
                return log;
            }
        }

        private static ILoggerRepository GetRepository(string logRepositoryName)
        {
            ILoggerRepository value = null;
            try
            {
                // log4net throws when no repository has that name; the catch turns that into null
                // so that EnableLog can create it.
                value = LogManager.GetRepository(logRepositoryName);
            }
            catch
            {
                // ignored
            }
            return value;
        }
    }
}
