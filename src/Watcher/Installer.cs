namespace IXVEVO.Watcher
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
    using log4net;

    /// <summary>
    /// A client app's installer: the file downloaded from DownloadURL into Folder.
    /// </summary>
    public class Installer
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Installer));

        public string Name { get; set; }

        public string DownloadURL { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// May hold environment variables, such as %ProgramData%.
        /// </summary>
        public string Folder { get; set; }

        public string Publisher { get; set; }

        public string CommandParams { get; set; }

        public string FullPath => Path.Combine(Environment.ExpandEnvironmentVariables(Folder), FileName);

        /// <summary>
        /// Runs the installer with its CommandParams and the service's token.
        /// </summary>
        public Task<bool> SendToken(string token)
        {
            return Run($"{CommandParams} {token}");
        }

        /// <summary>
        /// True when the installer exits with 0; a failure to start it is logged and gives false.
        /// </summary>
        public Task<bool> Run(string arguments)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var process = Process.Start(new ProcessStartInfo(FullPath, arguments) { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        process.WaitForExit();
                        LOG.Info($"{Name} exited with {process.ExitCode}.");
                        return process.ExitCode == 0;
                    }
                }
                catch (Exception ex)
                {
                    LOG.Error($"Could not run {FullPath}: {ex.Message}");
                    return false;
                }
            });
        }
    }
}
