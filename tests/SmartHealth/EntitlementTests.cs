/*
 * Tests what happens after the signature check: sending and loading entitlements, replacing the
 * installer, and the discovery call. The constructor points %ProgramFiles% and %ProgramData% at
 * folders of the test, serves the tminstaller.exe bytes on port 8086 and loads the default
 * manifest. Dispose stops the watcher's persisting of entitled apps and closes the server. Payload
 * builds service map JSON with one or two services, and Token builds a JWT that expires an hour
 * from now and has a random subject.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealth.ConfigManifest;
using IXVEVO.SmartHealth.DeviceULR;
using IXVEVO.SmartHealthLib;
using IXVEVO.Watcher;
using Newtonsoft.Json.Linq;
using Xunit;
using zalleria.Tests.Support;
using zalleria.Tests.SmartHealthLib;

namespace zalleria.Tests.SmartHealth
{
    /// <summary>
    /// What follows the signature check, tried behind it: the default manifest's tminstaller is
    /// served on port 8086 (its DownloadURL) and %ProgramFiles% and %ProgramData% point at folders
    /// of the test.
    /// </summary>
    [Collection("registry")]
    public class EntitlementTests : IDisposable
    {
        private readonly string _programFiles = Path.Combine(TestMachine.Folder, "ProgramFiles");
        private readonly string _programData = Path.Combine(TestMachine.Folder, "ProgramData");
        /// <summary>
        /// Created per test instance, so port 8086 is bound for the life of one test and freed in
        /// Dispose.
        /// </summary>
        private readonly LocalHttpServer _downloads = new LocalHttpServer(port: 8086);

        public EntitlementTests()
        {
            TestMachine.Use();
            EntryAssembly.Use();
            Environment.SetEnvironmentVariable("ProgramFiles", _programFiles);
            Environment.SetEnvironmentVariable("ProgramData", _programData);
            // The served bytes are the tminstaller.exe copied next to the test binaries; the
            // replacement test compares against them.
            _downloads.BodyBytes = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tminstaller.exe"));
            ConfigManager.GetInstance().LoadData();
        }

        public void Dispose()
        {
            WatcherEngine.QuitPersitingEntitledApps();
            _downloads.Dispose();
        }

        /// <summary>
        /// These paths follow the %ProgramFiles% and %ProgramData% values set in the constructor.
        /// </summary>
        private string InstallerFolder => Path.Combine(_programData, "IXVEVO", "Installers");

        private string TokensFile => Path.Combine(InstallerFolder, "tminstaller.tokens");

        private string AppFile => Path.Combine(_programFiles, "IXVEVO", "Touchpoint Analytics Client", "TouchpointAnalyticsClient.exe");

        private static DeviceULRResponsePayload Payload(string serviceName, string jwt, string secondServiceName = null, string secondJwt = null)
        {
            // The second service is left out when its name is null; when present, it has no
            // server_public_key.
            var second = secondServiceName == null ? "" : $",{{\"service_name\":\"{secondServiceName}\",\"service_jwt_token\":\"{secondJwt}\"}}";
            return DeviceULRResponsePayload.Deserialize(
                $"{{\"service_map_data\":[{{\"service_name\":\"{serviceName}\",\"service_jwt_token\":\"{jwt}\",\"server_public_key\":\"server-key\"}}{second}]}}");
        }

        private static string Token(string serviceNames)
        {
            // serviceNames is inserted into the JSON array as it stands, so callers pass names
            // already quoted, such as "\"Techpulse\"".
            return JwtTokenValidatorTests.Token($"{{\"serviceName\":[{serviceNames}],\"exp\":{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()},\"sub\":\"{Guid.NewGuid()}\"}}");
        }

        [Fact]
        public void TokenGoesToTheInstallerUnlessFlipHasNoThresholdKey()
        {
            var flipToken = Token("\"ProtectTrace\"");
            var token = Token("\"Techpulse\"");

            // The sample device is FLIP ready but has no threshold key; that holds back the FLIP
            // service's token only, not the next service's.
            SmartHealthEngine.SendNewEntitlements(Payload("Techpulse", flipToken, "Smart Support", token));
            // The Techpulse service carries the token that names ProtectTrace, which sets this
            // flag.
            Assert.True(WatcherEngine.isFlipwithNoThresholdKey);

            // The tokens file is written asynchronously, so the test polls for up to 20 seconds
            // until it holds the second service's token.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(TokensFile) && File.ReadAllText(TokensFile).Contains(token), 20000));
            Assert.DoesNotContain(flipToken, File.ReadAllText(TokensFile));

            // A service with no app of that installer is passed over, and the next one still gets its token.
            var nextToken = Token("\"Techpulse\"");
            // This empties the app list of the first entitlement in the singleton's manifest, so
            // that service has no app for the installer.
            ConfigManager.GetInstance().ManifestObject.Manifest.Entitlements[0].IncludedApps.Clear();
            SmartHealthEngine.SendNewEntitlements(Payload("Techpulse", token, "Smart Support", nextToken));
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(TokensFile).Contains(nextToken), 20000));
        }

        [Fact]
        public void LoadedEntitlementsGetTheMissingAppInstalled()
        {
            var token = Token("\"Techpulse\"");
            // Deleting the app's executable means it appears again only if the load installs it.
            File.Delete(AppFile);

            new SmartHealthEngine().LoadNewEntitlements(Payload("Techpulse", token));

            Assert.True(SpinWait.SpinUntil(() => File.Exists(AppFile), 20000));
            // Mapping the payload onto the manifest gives one app that carries the payload's JWT
            // and server_public_key.
            var app = Assert.Single(SmartHealthEngine.MapDSPayloadToManifest(Payload("Techpulse", token), ConfigManager.GetInstance().ManifestObject));
            Assert.Equal(token, app.Token);
            Assert.Equal("server-key", app.ServerKey);
            Assert.Empty(SmartHealthEngine.MapDSPayloadToManifest(Payload("Unknown", token), ConfigManager.GetInstance().ManifestObject));
        }

        [Fact]
        public void InstallerFileIsReplacedWhenItDiffersFromTheDownload()
        {
            Directory.CreateDirectory(InstallerFolder);
            var installer = Path.Combine(InstallerFolder, "tminstaller.exe");
            File.WriteAllText(installer, "an older installer");

            // The local file differs from the download, so it is replaced and now matches the
            // served bytes.
            Assert.True(UpdateManager.CheckForTAIUpdate("tminstaller.exe", InstallerFolder, _downloads.Url + "tminstaller.exe"));
            Assert.Equal(_downloads.BodyBytes, File.ReadAllBytes(installer));

            _downloads.Status = HttpStatusCode.NotFound;
            // With the server returning 404, an existing installer still gives true, while a name
            // with no local file gives false.
            Assert.True(UpdateManager.CheckForTAIUpdate("tminstaller.exe", InstallerFolder, _downloads.Url + "tminstaller.exe"));
            Assert.False(UpdateManager.CheckForTAIUpdate("other.exe", InstallerFolder, _downloads.Url + "other.exe"));
        }

        [Fact]
        public void DiscoveryRefusalIsReportedWithItsCode()
        {
            var engine = new SmartHealthEngine();
            // Nothing listens on the discovery port yet, so the response code is 0.
            Assert.Equal(0, engine.GetEntitlements().Result.ResponseCode);

            // The test config points the discovery endpoint at port 18085.
            using (var discovery = new LocalHttpServer(HttpStatusCode.Forbidden, port: 18085))
            {
                var result = engine.GetEntitlements().Result;

                Assert.Equal(403, result.ResponseCode);
                Assert.Null(result.ResponsePayload);
                // The discovery request is a JSON body whose deviceId is this device's ID.
                var request = JObject.Parse(Assert.Single(discovery.Requests).Body);
                Assert.Equal(DeviceInformation.GetDeviceId(), (string)request["deviceId"]);
            }
        }

        [Fact]
        public void ServiceMapTextIsKeptAsReceived()
        {
            const string serviceMap = "[ {\"service_name\": \"Techpulse\",\n  \"service_jwt_token\": \"a\\/b\\u00e9\", \"server_public_key\": \"k\"} ]";
            // The "service_map_data" string inside the "other" array, and the spaces before the
            // colon, make sure the real key is the one matched.
            var body = "{\"other\": [\"service_map_data\"],\r\n \"service_map_data\" :  " + serviceMap + ",\n\"discovery_signature_chain\": {}}";

            using (new LocalHttpServer(body: body, port: 18085))
            {
                var result = new SmartHealthEngine().GetEntitlements().Result;

                Assert.Equal(serviceMap, DeviceULRCheck.rawservice_map_data);
                // The parsed JWT, unlike the raw text, has its escapes decoded.
                Assert.Equal("a/b\u00e9", Assert.Single(result.ResponsePayload.ServiceMapData).Jwt);
            }
        }
    }
}
