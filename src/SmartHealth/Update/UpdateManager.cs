namespace IXVEVO.SmartHealth
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using log4net;

    /// <summary>
    /// Keeps the client installer and this service's own binary up to date from the download server.
    /// </summary>
    public static class UpdateManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(UpdateManager));

        /// <summary>
        /// Fetches the installer into the folder when it is missing or differs from the download.
        /// True when the file is in place afterwards.
        /// </summary>
        public static bool CheckForTAIUpdate(string fileName, string folder, string downloadUrl)
        {
            var target = Path.Combine(folder, fileName);
            try
            {
                var downloaded = Download(downloadUrl);
                if (File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(downloaded))
                {
                    LOG.Debug($"{target} is up to date.");
                    return true;
                }

                Directory.CreateDirectory(folder);
                File.WriteAllBytes(target, downloaded);
                LOG.Info($"{target} downloaded from {downloadUrl}.");
            }
            catch (Exception ex)
            {
                LOG.Error($"Could not update {target}: {ex.Message}");
            }

            return File.Exists(target);
        }

        /// <summary>
        /// True when the endpoint serves a zalleria.exe with a newer assembly version than this one.
        /// </summary>
        public static bool CheckForUpdate(string endpoint)
        {
            var downloaded = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(downloaded, Download(endpoint));
                var available = AssemblyName.GetAssemblyName(downloaded).Version;
                var running = typeof(UpdateManager).Assembly.GetName().Version;
                LOG.Info($"Available version {available}, running {running}.");
                return available > running;
            }
            catch (Exception ex)
            {
                LOG.Error("Update check failed: " + ex.Message);
                return false;
            }
            finally
            {
                File.Delete(downloaded);
            }
        }

        /// <summary>
        /// Puts the served binary in place of the running one, which is kept beside it as .old.
        /// </summary>
        public static bool UpdateSmarthHealthService(string endpoint)
        {
            var running = typeof(UpdateManager).Assembly.Location;
            try
            {
                File.WriteAllBytes(running + ".new", Download(endpoint));
                File.Delete(running + ".old");
                File.Move(running, running + ".old");
                File.Move(running + ".new", running);
                LOG.Info($"{running} updated from {endpoint}.");
                return true;
            }
            catch (Exception ex)
            {
                LOG.Error("Update failed: " + ex.Message);
                return false;
            }
        }

        private static byte[] Download(string url)
        {
            using (var client = new WebClient())
            {
                return client.DownloadData(url);
            }
        }
    }
}
