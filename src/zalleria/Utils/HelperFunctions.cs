/*
 * Echoes a message to the console, then logs it through log4net at a level chosen by name.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using System;
using System.Linq;
using System.Reflection;

namespace zalleria.Utils
{
    public class HelperFunctions
    {
        public static void LogAndPrint(ILog LOG, string msg, string LogLvl = "Info")
        {
            Console.WriteLine(msg);
            // Case-sensitive: "info" or any unknown name logs at Error.
            LogLvl = new[] {"Debug", "Info", "Warn", "Error", "Fatal"}.Contains(LogLvl) ? LogLvl : "Error";
            LOG.GetType().GetMethod(LogLvl, new[] {typeof(object)}).Invoke(LOG, new[] {msg});
        }
    }
}
