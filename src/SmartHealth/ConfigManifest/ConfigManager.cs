namespace IXVEVO.SmartHealth.ConfigManifest
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using IXVEVO.Watcher;
    using log4net;

    /// <summary>
    /// Holds the manifest loaded from the default manifest shipped beside the exe, and reads the
    /// endpoints from the exe's config file.
    /// </summary>
    public class ConfigManager
    {
        /// <summary>
        /// The default manifest, in the exe's folder.
        /// </summary>
        public const string DefaultManifestFileName = "DefaultManifest.json";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConfigManager));

        private static readonly Lazy<ConfigManager> _instance = new Lazy<ConfigManager>(() => new ConfigManager());

        public static ConfigManager GetInstance()
        {
            return _instance.Value;
        }

        /// <summary>
        /// Null until LoadData has run.
        /// </summary>
        public ConfigManifest ManifestObject { get; private set; }

        /// <summary>
        /// The same list as ConfigManifest.ManifestApps.
        /// </summary>
        public static List<WatchedApp> ManifestApps => ConfigManifest.ManifestApps;

        /// <summary>
        /// Loads the default manifest and builds a WatchedApp for each of its apps, with the
        /// installer its AppInstaller names.
        /// </summary>
        public void LoadData()
        {
            var manifestPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultManifestFileName);
            ManifestObject = ConfigManifest.LoadConfigManifest(File.ReadAllText(manifestPath));

            ManifestApps.Clear();
            foreach (var app in ManifestObject.Manifest.Apps ?? new List<AppItem>())
            {
                var installer = ManifestObject.Manifest.AppInstallers?.FirstOrDefault(item => item.Name == app.AppInstaller);
                ManifestApps.Add(new WatchedApp(app, installer));
            }
            LOG.Info($"Loaded manifest {manifestPath} with {ManifestApps.Count} apps.");
        }

        public string GetDiscoveryServiceEndpoint()
        {
            return ConfigurationManager.AppSettings["DiscoveryServiceEndpoint"];
        }

        public string GetUpdateEndPoint()
        {
            return ConfigurationManager.AppSettings["UpdateEndPoint"];
        }

        /// <summary>
        /// Minutes between update checks.
        /// </summary>
        public int GetUpdateInterval()
        {
            return ManifestObject.Configuration.UpdateCheckInterval;
        }

        /// <summary>
        /// The apps included in the manifest's entitlement of that service; empty when there is none.
        /// </summary>
        public static List<ServiceMapItem.IncludedAppItem> GetClientAppsByServiceName(ConfigManifest manifest, string serviceName)
        {
            return manifest.Manifest.Entitlements?.FirstOrDefault(entitlement => entitlement.EntitlementName == serviceName)?.IncludedApps
                ?? new List<ServiceMapItem.IncludedAppItem>();
        }

        public static List<string> GetClientAppsForService(List<ServiceMapItem.IncludedAppItem> includedApps)
        {
            return includedApps.Select(app => app.Name).ToList();
        }

        public static List<WatchedApp> GetClientAppsByNames(List<WatchedApp> apps, List<string> names)
        {
            return apps.Where(app => names.Contains(app.Name)).ToList();
        }

        /// <summary>
        /// The first app installed by that installer, or null.
        /// </summary>
        public static WatchedApp GetWatchedAppByInstallerName(string installerName, List<WatchedApp> apps)
        {
            return apps.FirstOrDefault(app => app.Installer?.Name == installerName);
        }
    }
}
