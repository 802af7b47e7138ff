/*
 * Starts zalleria.exe under mono-service with the test registry and waits on its log file. It
 * checks that the service detects consent and sends a single DPIN request to a local discovery
 * server that answers 403. It then stops the service with SIGTERM and checks the shutdown lines in
 * the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;
using zalleria.Tests.Support;

namespace zalleria.Tests
{
    /// <summary>
    /// zalleria.exe run as a service by mono-service, as the README starts it.
    /// </summary>
    [Collection("registry")]
    public class SmartHealthServiceTests
    {
        [Fact]
        public void ServiceQueriesDiscoveryOnceSetupAndConsentAllowAndStopsOnSigterm()
        {
            TestMachine.Use();
            TestMachine.SetUpConsentedDevice();
            // The service is a separate process that reads Mono's registry files, so these three
            // keys are written to disk before it starts.
            TestMachine.Flush(TestMachine.SetupStateKey, TestMachine.SmartHealthKey, TestMachine.ConsentKey);
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var logFile = Path.Combine(folder, "Logs", "zalleria.log");
            // A log left from an earlier run would satisfy the waits below.
            File.Delete(logFile);
            string Log() => File.Exists(logFile) ? File.ReadAllText(logFile) : "";

            // zalleria.exe.config points the discovery endpoint at port 8085.
            using (var discovery = new LocalHttpServer(HttpStatusCode.Forbidden, port: 8085))
            {
                // The child process gets this process's registry folder through
                // MONO_REGISTRY_PATH, and its lock file lives in the test folder.
                var start = new ProcessStartInfo("mono-service", $"--debug -l:{Path.Combine(TestMachine.Folder, "service.lock")} zalleria.exe") { WorkingDirectory = folder, UseShellExecute = false };
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = TestMachine.Folder;
                using (var service = Process.Start(start))
                {
                    try
                    {
                        // Log() is passed as the failure message, so a timeout shows what was
                        // logged.
                        Assert.True(SpinWait.SpinUntil(() => Log().Contains("Discovery service query returned status code 403."), 30000), Log());
                        Assert.Contains("Consent detected on device.", Log());
                        Assert.Contains("\"pinType\":\"dpin\"", Assert.Single(discovery.Requests).Body);
                    }
                    finally
                    {
                        // Sending kill from finally still stops the service when an assertion
                        // fails.
                        Process.Start("kill", $"-TERM {service.Id}").WaitForExit();
                    }
                    Assert.True(service.WaitForExit(20000));
                }
            }
            Assert.Contains("zalleriaservice stopping.", Log());
            Assert.Contains("Stopping discovery service query task.", Log());
        }
    }
}
