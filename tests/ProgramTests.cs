/*
 * Runs Program.Main in-process with command-line arguments and checks its exit code, its console
 * text, the consent values in the registry and the service state reported by sc.exe. The
 * constructor puts the stubs folder at the front of PATH and points ZALLERIA_SC_STATE at a new
 * folder for each test instance, so every test starts with no service. Dispose stops and deletes
 * the service through the same sc.exe and resets the test machine. Run swaps Console.Out for a
 * StringWriter around each call, so only that call's output is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using IXVEVO.SmartHealthLib.Utils;
using Microsoft.Win32;
using Xunit;
using zalleria.Tests.Support;

namespace zalleria.Tests
{
    /// <summary>
    /// The command line's actions, through Program.Main, with stubs/sc.exe on PATH for the service
    /// control manager.
    /// </summary>
    [Collection("registry")]
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Static, so it is worked out once per run: four folders up from the test binaries, then
        /// "stubs".
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        /// <summary>
        /// A GUID in "N" format has no hyphens; each test instance gets its own service state
        /// folder that has not been used before.
        /// </summary>
        private readonly string _serviceState = Path.Combine(TestMachine.Folder, "sc-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            TestMachine.Use();
            TestMachine.Reset();
            // The check stops PATH from gaining another copy of the stubs folder for every test
            // instance in the same process.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(Stubs))
            {
                Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }
            // Environment variables are inherited by child processes, so every sc.exe started from
            // this process, by ServiceControl or by Program.Main, uses this instance's state
            // folder.
            Environment.SetEnvironmentVariable("ZALLERIA_SC_STATE", _serviceState);
        }

        public void Dispose()
        {
            // Both commands run even when the test created no service; their output is ignored.
            ServiceControl("stop");
            ServiceControl("delete");
            TestMachine.Reset();
        }

        private static string ServiceControl(string command)
        {
            // The service name is appended, so "query" runs "sc.exe query zalleriaservice".
            // Standard output is redirected so the result comes back as text.
            var start = new ProcessStartInfo("sc.exe", command + " zalleriaservice") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps the child from blocking on a full
                // output pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static (int exitCode, string output) Run(params string[] args)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is evaluated before output.ToString(), so the text read is everything Main
                // wrote.
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void InstallWritesTheConsentAndStartsTheService()
        {
            // "-c" takes two flags here. "-m NotManaged" is why the Managed value is checked to be
            // absent below.
            var (exitCode, output) = Run("-a", "Install", "-c", "AllowSupport", "AllowProductEnhancement", "-m", "NotManaged");

            Assert.Equal(0, exitCode);
            Assert.Contains("zalleriaservice installed and started.", output);
            Assert.Equal("Accepted", Registry.GetValue(TestMachine.ConsentKey, "AllowProductEnhancement", null));
            Assert.Null(Registry.GetValue(TestMachine.ConsentKey, "Managed", null));
            Assert.Contains("RUNNING", ServiceControl("query"));
            // The stub stores the service's binPath, which must be the path of the assembly that
            // contains Program.
            Assert.Equal(typeof(Program).Assembly.Location, File.ReadAllText(Path.Combine(_serviceState, "zalleriaservice", "binPath")).Trim());
        }

        [Fact]
        public void InstallWithoutConsentIsRefusedAndCreatesNothing()
        {
            var (exitCode, output) = Run("-a", "Install");

            Assert.Equal(1, exitCode);
            Assert.Contains("SetConsentException: Received empty consent list", output);
            // FAILED 1060 is Windows' "service does not exist" error, so no service was created.
            Assert.Contains("FAILED 1060", ServiceControl("query"));
        }

        [Fact]
        public void UninstallStopsAndDeletesTheService()
        {
            Assert.Equal(0, Run("-a", "Install", "-c", "AllowSupport").exitCode);

            var (exitCode, output) = Run("-a", "Uninstall");

            Assert.Equal(0, exitCode);
            Assert.Contains("zalleriaservice stopped and removed.", output);
            Assert.Contains("FAILED 1060", ServiceControl("query"));
            // A second uninstall, with no service left, exits with 1.
            Assert.Equal(1, Run("-a", "Uninstall").exitCode);
        }

        [Fact]
        public void UninstallIsRefusedWhileSureRunPersistenceIsOn()
        {
            // "-s" writes the SureRun persistence value as "True" under the policies key.
            Assert.Equal(0, Run("-a", "Install", "-c", "AllowSupport", "-s").exitCode);
            Assert.Equal("True", Registry.GetValue(Constants.SHPoliciesRegistryPath, Program.SureRunPersistenceValueName, null));

            var (exitCode, output) = Run("-a", "Uninstall");

            Assert.Equal(1, exitCode);
            Assert.Contains("SureRunPersistenceEnabledException", output);
            Assert.Contains("RUNNING", ServiceControl("query"));
        }

        [Fact]
        public void WaitForOOBEReturnsOnceImageStateIsComplete()
        {
            // Polling every 100 ms lets the tests below react well within their timeouts.
            Program.OOBECheckInterval = TimeSpan.FromMilliseconds(100);
            Registry.SetValue(TestMachine.SetupStateKey, "ImageState", "IMAGE_STATE_SPECIALIZE_RESEAL_TO_OOBE");

            var waiting = Task.Run(() => Program.Main(new[] { "-a", "WaitForOOBE" }));
            // Wait(1000) returning false shows that Main is still blocked while the image state is
            // OOBE.
            Assert.False(waiting.Wait(1000));

            Registry.SetValue(TestMachine.SetupStateKey, "ImageState", "IMAGE_STATE_COMPLETE");
            Assert.True(waiting.Wait(5000));
            Assert.Equal(0, waiting.Result);
        }
    }
}
