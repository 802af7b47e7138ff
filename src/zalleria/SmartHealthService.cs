using System;
using System.IO;
using System.ServiceProcess;
using IXVEVO.NetworkProxy;
using IXVEVO.SmartHealth;
using log4net;

namespace zalleria
{
    /// <summary>
    /// The Windows service: runs a SmartHealthEngine between start and stop.
    /// </summary>
    public class SmartHealthService : ServiceBase
    {
        public const string SmartHealthServiceName = "zalleriaservice";

        /// <summary>
        /// Sent by the update task (sc control zalleriaservice 211).
        /// </summary>
        public const int CheckForUpdateCommand = 211;

        private static readonly ILog LOG = LogManager.GetLogger(typeof(SmartHealthService));

        private SmartHealthEngine _engine;

        public SmartHealthService()
        {
            ServiceName = SmartHealthServiceName;
            CanStop = true;
        }

        /// <summary>
        /// The Logs folder beside the exe, where the exe's config file puts its log too.
        /// </summary>
        public static string LogFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        protected override void OnStart(string[] args)
        {
            LogHelper.EnableLog(Directory.CreateDirectory(LogFolder));
            LOG.Info($"{SmartHealthServiceName} starting.");
            _engine = new SmartHealthEngine();
            _engine.Start();
        }

        protected override void OnStop()
        {
            LOG.Info($"{SmartHealthServiceName} stopping.");
            _engine?.StopOperations();
        }

        protected override void OnCustomCommand(int command)
        {
            LOG.Info($"Custom command {command}.");
            if (command == CheckForUpdateCommand)
            {
                SmartHealthEngine.CheckForSHUpdate();
            }
        }
    }
}
