/*
 * Holds a locked, shared list of watched apps and, once PersistEntitledApps starts it, a
 * background loop that checks that list, then waits the manifest's EntitlementCheckInterval in
 * minutes. Each pass copies the list and takes every app whose files are not all present and that
 * has an installer. It passes that app's installer file, folder and URL to
 * UpdateManager.CheckForTAIUpdate, and runs the installer only when that call returns true.
 * LoadPersistedApps stamps each app with the current token and server key, and
 * QuitPersitingEntitledApps cancels the loop.
 */
namespace IXVEVO.Watcher
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using IXVEVO.SmartHealth;
    using IXVEVO.SmartHealth.ConfigManifest;
    using log4net;

    /// <summary>
    /// Keeps the entitled apps installed: checks their files now and then every
    /// EntitlementCheckInterval minutes, and installs a missing app through its installer.
    /// </summary>
    public static class WatcherEngine
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WatcherEngine));
        private static readonly List<WatchedApp> PersistedApps = new List<WatchedApp>();
        private static CancellationTokenSource _persistence;

        /// <summary>
        /// Set when a FLIP entitlement arrives on a device without a provisioned threshold key.
        /// </summary>
        public static bool isFlipwithNoThresholdKey;

        public static void LoadPersistedApps(List<WatchedApp> apps, string jwt, string serverKey)
        {
            lock (PersistedApps)
            {
                foreach (var app in apps)
                {
                    app.Token = jwt;
                    app.ServerKey = serverKey;
                    // WatchedApp does not override Equals, so this skips only the very same
                    // object: a new WatchedApp with the same name is added again. Token and key
                    // are set on every app passed, whether it is listed already or not.
                    if (!PersistedApps.Contains(app))
                    {
                        PersistedApps.Add(app);
                    }
                }
            }
        }

        public static void UnloadPersistedApps()
        {
            lock (PersistedApps)
            {
                PersistedApps.Clear();
            }
        }

        public static void PersistEntitledApps()
        {
            QuitPersitingEntitledApps();
            // The loop keeps its own source in a local, so a later call that replaces _persistence
            // leaves this loop on the source it started with, which that call has already
            // cancelled.
            var persistence = _persistence = new CancellationTokenSource();
            var interval = TimeSpan.FromMinutes(ConfigManager.GetInstance().ManifestObject.Configuration.EntitlementCheckInterval);
            Task.Run(async () =>
            {
                while (!persistence.IsCancellationRequested)
                {
                    await InstallMissingApps(persistence.Token);
                    try
                    {
                        // Cancelling during the wait throws TaskCanceledException, swallowed so
                        // the while test ends the loop; the first check runs at once, before any
                        // wait.
                        await Task.Delay(interval, persistence.Token);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
                LOG.Debug("Stopped persisting entitled apps.");
            });
        }

        public static void QuitPersitingEntitledApps()
        {
            _persistence?.Cancel();
            _persistence = null;
        }

        private static async Task InstallMissingApps(CancellationToken cancellationToken)
        {
            List<WatchedApp> apps;
            lock (PersistedApps)
            {
                // The copy is made under the lock and the installs run without it, so a long
                // install does not block LoadPersistedApps or UnloadPersistedApps.
                apps = PersistedApps.ToList();
            }

            foreach (var app in apps.Where(app => !app.IsInstalled && app.Installer != null))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                LOG.Info($"{app.Name} is missing, installing it with {app.Installer.Name}.");
                var installer = app.Installer;
                // The installer's true or false result goes only to the log.
                if (UpdateManager.CheckForTAIUpdate(installer.FileName, Environment.ExpandEnvironmentVariables(installer.Folder), installer.DownloadURL))
                {
                    LOG.Info($"{app.Name} installed: {await installer.Run(installer.CommandParams)}");
                }
            }
        }
    }
}
