/*
 * Checks the config manager's default manifest and ConfigManifest's own parsing. The first test
 * loads the default data through the singleton, maps the "Smart Support" service to app names and
 * then to app objects, and looks apps up by installer name; unknown names give an empty list or
 * null. The second test parses one body both with and without a Payload wrapper, then checks that
 * the printed manifest text leaves out ManifestApps.
 */
using System.Collections.Generic;
using IXVEVO.SmartHealth.ConfigManifest;
using Xunit;

namespace zalleria.Tests.SmartHealth
{
    public class ConfigManagerTests
    {
        [Fact]
        public void DefaultManifestLoadsAppsWithTheirInstallers()
        {
            var config = ConfigManager.GetInstance();
            config.LoadData();

            var manifest = config.ManifestObject;
            // The default manifest's update interval is 1440.
            Assert.Equal(1440, config.GetUpdateInterval());
            // Same checks that both names refer to one list object, not two equal copies.
            Assert.Same(ConfigManifest.ManifestApps, ConfigManager.ManifestApps);
            var app = Assert.Single(ConfigManager.ManifestApps);
            Assert.Equal("tminstaller", app.Installer.Name);
            Assert.Equal("tminstaller.exe", app.Installer.FileName);

            // Two steps: the service name gives the client app entries, and those entries give
            // their app names.
            var names = ConfigManager.GetClientAppsForService(ConfigManager.GetClientAppsByServiceName(manifest, "Smart Support"));
            Assert.Equal(new List<string> { "Touchpoint Analytics Client" }, names);
            // The name lookup returns the same app object that sits in ManifestApps.
            Assert.Same(app, Assert.Single(ConfigManager.GetClientAppsByNames(ConfigManager.ManifestApps, names)));
            Assert.Same(app, ConfigManager.GetWatchedAppByInstallerName("tminstaller", ConfigManager.ManifestApps));
            Assert.Empty(ConfigManager.GetClientAppsByServiceName(manifest, "Unknown"));
            Assert.Null(ConfigManager.GetWatchedAppByInstallerName("other", ConfigManager.ManifestApps));
        }

        [Fact]
        public void ManifestReadsBareOrWrappedAndPrintsItsState()
        {
            const string body = "{\"Configuration\":{\"UpdateCheckInterval\":60},\"Manifest\":{\"Entitlements\":[{\"EntitlementName\":\"Techpulse\",\"IncludedApps\":[{\"App\":\"Client\"}]}]}}";

            // The same body is parsed once inside {"Payload":{"SmartHealth":...}} and once inside
            // {"SmartHealth":...}.
            var wrapped = ConfigManifest.LoadConfigManifest("{\"Payload\":{\"SmartHealth\":" + body + "}}");
            var bare = ConfigManifest.LoadConfigManifest("{\"SmartHealth\":" + body + "}");

            Assert.Equal(60, wrapped.Configuration.UpdateCheckInterval);
            Assert.Equal("Client", ConfigManager.GetClientAppsByServiceName(bare, "Techpulse")[0].Name);
            var text = bare.GetConfigManifestText();
            Assert.Contains("\"EntitlementName\":\"Techpulse\"", text);
            // ManifestApps is left out of the printed text even though the manifest exposes it.
            Assert.DoesNotContain("ManifestApps", text);
        }
    }
}
