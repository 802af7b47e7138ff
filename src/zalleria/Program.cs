/*
 * Command-line entry of the service exe: it parses Options and then installs the service, removes
 * it, waits for Windows setup to finish, or, for any other action, runs as the Windows service.
 * Install and Uninstall drive sc.exe through RunServiceControl, which turns a failing run into the
 * exception built by the caller's factory. Run turns any exception into a printed message and exit
 * code 1.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using CommandLine;
using IXVEVO.NetworkProxy.Utils;
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealth.CustomExceptions;
using IXVEVO.SmartHealthLib.SetupState;
using IXVEVO.SmartHealthLib.Utils;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using zalleria.Utils;

namespace zalleria
{
    public class Program
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// Registry value, under the SmartHealth policy key, that -s sets at install.
        /// </summary>
        public const string SureRunPersistenceValueName = "SureRunPersistence";

        /// <summary>
        /// How often WaitForOOBE reads the setup state again.
        /// </summary>
        public static TimeSpan OOBECheckInterval = TimeSpan.FromSeconds(5);

        public static int Main(string[] args)
        {
            XmlConfigurator.Configure();
            // Parse errors give exit code 1 without calling Run.
            return Parser.Default.ParseArguments<Options>(args).MapResult(Run, errors => 1);
        }

        /// <summary>
        /// Carries out the action; 0 on success, 1 after printing why it failed.
        /// </summary>
        public static int Run(Options options)
        {
            try
            {
                switch (options.Action)
                {
                    case Options.ActionFlagEnum.Install:
                        Install(options);
                        break;
                    case Options.ActionFlagEnum.Uninstall:
                        Uninstall();
                        break;
                    case Options.ActionFlagEnum.WaitForOOBE:
                        WaitForOOBE();
                        break;
                    default:
                        // Any other action runs the process as the service; ServiceBase.Run blocks
                        // until the service stops.
                        ServiceBase.Run(new SmartHealthService());
                        break;
                }
                return 0;
            }
            catch (Exception ex)
            {
                HelperFunctions.LogAndPrint(LOG, $"{ex.GetType().Name}: {ex.Message}", "Error");
                return 1;
            }
        }

        private static void Install(Options options)
        {
            if (!ApplicationUtils.RunningasAdmin())
            {
                throw new RequirementsNotMetException("Install must run as administrator.");
            }

            // A missing consent list counts as empty, and any managed state but NotManaged is
            // passed as true.
            ConsentManager.SetConsent((options.Consent ?? Enumerable.Empty<ConsentFlagEnum>()).ToList(), options.ManagedState != Options.ManagedEnum.NotManaged);
            if (options.SureRunFlag)
            {
                // Uninstall compares this value without regard to case, so once it is set every
                // later uninstall is refused.
                Registry.SetValue(Constants.SHPoliciesRegistryPath, SureRunPersistenceValueName, "True");
            }

            // The service is registered at this assembly's own path, so the service starts this
            // same exe.
            var binaryPath = typeof(Program).Assembly.Location;
            // sc.exe needs the space after "binPath=" and "start="; the path is quoted so that a
            // folder name with spaces stays one argument.
            RunServiceControl($"create {SmartHealthService.SmartHealthServiceName} binPath= \"{binaryPath}\" start= auto", message => new InstallationException(message));
            RunServiceControl($"start {SmartHealthService.SmartHealthServiceName}", message => new InstallationException(message));
            HelperFunctions.LogAndPrint(LOG, $"{SmartHealthService.SmartHealthServiceName} installed and started.");
        }

        private static void Uninstall()
        {
            // Any case of "true" blocks removal; a missing value or any other text lets it go on.
            if (string.Equals(Registry.GetValue(Constants.SHPoliciesRegistryPath, SureRunPersistenceValueName, null)?.ToString(), "true", StringComparison.OrdinalIgnoreCase))
            {
                throw new SureRunPersistenceEnabledException("Sure Run persistence is enabled; the service cannot be removed.");
            }

            // Stopping a service that is not running makes sc.exe fail with 1062, which is allowed
            // here, so the delete still runs.
            RunServiceControl($"stop {SmartHealthService.SmartHealthServiceName}", message => new UninstallException(message), ServiceNotActive);
            RunServiceControl($"delete {SmartHealthService.SmartHealthServiceName}", message => new UninstallException(message));
            HelperFunctions.LogAndPrint(LOG, $"{SmartHealthService.SmartHealthServiceName} stopped and removed.");
        }

        /// <summary>
        /// Returns once Windows setup reports DONE.
        /// </summary>
        private static void WaitForOOBE()
        {
            var stateCheck = new RegWindowsSetupStateCheck();
            stateCheck.UpdateCurrentWindowsSetupState();
            // Polls every OOBECheckInterval with no time limit, so this blocks for as long as the
            // setup state is not DONE.
            while (stateCheck.SetupState != WindowsSetupStateCheck.WindowsSetupState.DONE)
            {
                HelperFunctions.LogAndPrint(LOG, $"Windows setup state is {stateCheck.SetupState}, waiting.");
                Thread.Sleep(OOBECheckInterval);
                stateCheck.UpdateCurrentWindowsSetupState();
            }
            HelperFunctions.LogAndPrint(LOG, "Windows setup is done.");
        }

        /// <summary>
        /// sc.exe's error when the service is not running (ERROR_SERVICE_NOT_ACTIVE).
        /// </summary>
        private const int ServiceNotActive = 1062;

        /// <summary>
        /// Runs sc.exe; a failure other than the allowed error, which sc.exe prints as "FAILED
        /// code", throws the exception made from its output.
        /// </summary>
        private static void RunServiceControl(string arguments, Func<string, Exception> failure, int allowedError = 0)
        {
            var startInfo = new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (var process = Process.Start(startInfo))
            {
                // The output is read to its end before WaitForExit, so sc.exe cannot stall on a
                // full output pipe while this waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                LOG.Info($"sc {arguments}: {process.ExitCode} {output}");
                // A non-zero exit passes only when allowedError is set and the output contains
                // "FAILED <allowedError>". With 1062 allowed, output holding "FAILED 1062" passes
                // and any other failure throws; with the default 0, every non-zero exit throws.
                if (process.ExitCode != 0 && !(allowedError != 0 && output.Contains($"FAILED {allowedError}")))
                {
                    throw failure($"sc {arguments} failed with {process.ExitCode}: {output.Trim()}");
                }
            }
        }
    }
}
