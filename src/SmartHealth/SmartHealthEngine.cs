/*
 * Runs the service's main workflow: it waits for Windows imaging or OOBE to finish, then, after an
 * optional quiet period and delayed start, either watches the consent record directly or polls a
 * TPCore Windows service every five minutes and watches consent only while that service is absent
 * or stays stopped. A consent-provided event loads configuration, checks for a self-update,
 * registers an update task and starts a discovery-service loop. Consent rejection or a running
 * TPCore cancels that loop. Each discovery reply must pass a signing-key chain rooted in an
 * embedded public key; its JWTs are then sent to the tminstaller app, and changed entitlements are
 * remapped onto watched apps. Failed queries back off exponentially up to a one-day wait, and
 * StartOperations must replace the cancellation token before the loop starts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealth.ConfigManifest;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.SetupState;
using log4net;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Microsoft.Win32.TaskScheduler;
using System.Globalization;
using IXVEVO.SmartHealth.DeviceULR;
using IXVEVO.SmartHealthLib.Utils;
using Task = System.Threading.Tasks.Task;


namespace IXVEVO.SmartHealth
{
    /// <summary>
    /// Instance fields carry the retry counter, cancellation source and setup check, while the
    /// consent flag, cached root key and current entitlements are static and therefore shared by
    /// every instance.
    /// </summary>
    public class SmartHealthEngine
    {
        /// <summary>
        /// StopOperations cancels this source and ResetCancellationToken replaces it, so a
        /// cancelled source is never reused for a new discovery loop.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Minutes passed to ConsentManager.CheckConsent as its polling interval.
        /// </summary>
        private int ConsentCheckIntervalInMin = 5;
        /// <summary>
        /// Minutes between Windows setup-state checks while imaging or OOBE is still running.
        /// </summary>
        private int OOBECheckIntervalInMin = 2;
        /// <summary>
        /// Length in minutes of the quiet period after setup completes; it is skipped when the
        /// IgnoreDelayedStart policy is set.
        /// </summary>
        private int DelayAfterImageComplete = 65;
        /// <summary>
        /// Set only by StartOperations and cleared only by StopOperations; Start refuses to run
        /// while it is true, and StopOperations does nothing while it is false.
        /// </summary>
        private bool _isEngineRunning;
        /// <summary>
        /// Number of backoff steps before GetExponentialDelayForCounter switches to the one-day
        /// wait.
        /// </summary>
        private int _retryCount;
        /// <summary>
        /// Backoff step counter; only a successful, verified discovery reply resets it to zero.
        /// </summary>
        private double _currentRetry;
        /// <summary>
        /// Service name that must appear in a validated JWT's service list for SendNewEntitlements
        /// to apply the threshold-key check.
        /// </summary>
        const string FLIP_ENTITLEMENT = "ProtectTrace";
        /// <summary>
        /// Picks the embedded resource holding the root public key: the test key when the
        /// configured discovery endpoint contains the development discovery host, otherwise the
        /// production key.
        /// </summary>
        internal static string EmbeddedPEMPATH
        {
            get
            {
                string strEmbeddedPEMPATH;
                if (ConfigManager.GetInstance().GetDiscoveryServiceEndpoint().Contains("dev-discovery.service.example"))
                {
                    strEmbeddedPEMPATH = "zalleriaservice.Resources.test_root_pubkey.pem";
                }
                else
                {
                    strEmbeddedPEMPATH = "zalleriaservice.Resources.real_root_pubkey.pem";
                }
                LOG.Info("Embedded pem file path is :" + strEmbeddedPEMPATH);
                return (strEmbeddedPEMPATH);
            }
        }
        /// <summary>
        /// Copy of the current source's token; it must be refreshed together with
        /// cancellationTokenSource, as ResetCancellationToken does.
        /// </summary>
        private CancellationToken cancellationToken;
        private WindowsSetupStateCheck stateCheck;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SmartHealthEngine));
        /// <summary>
        /// Static guard that keeps the ConsentChanged handler from being subscribed more than once,
        /// even though StartConsentMonitoring is called on every TPCore poll.
        /// </summary>
        private static bool IsMonitoringConsent = false;
        /// <summary>
        /// Minutes WatcherDelayedStart waits before consent or TPCore monitoring begins.
        /// </summary>
        const int DelayedStartIntervalInMin = 2;
        const int MonitorTPCoreIntervalInMS = 5 * 60 * 1000; // 5 minutes ==> 300,000 milliseconds
        /// <summary>
        /// With the five-minute interval, IsTpCoreMissing waits up to 2 × 5 = 10 minutes before it
        /// declares TPCore missing.
        /// </summary>
        const int TPCoreMonitoringMaxRetry = 2;

        /// <summary>
        /// Last payload handed to LoadNewEntitlements; the discovery loop compares new payloads
        /// against it with Equals to skip reloading unchanged entitlements.
        /// </summary>
        private static DeviceULRResponsePayload currentEntitlements = null;
        /// <summary>
        /// Cache for HPITPubKey's XML form; because it is filled once, the resource chosen by
        /// EmbeddedPEMPATH is fixed at the first read.
        /// </summary>
        private static string pubKey = null;
        /// <summary>
        /// Lazily loads the root RSA public key from the embedded PEM resource and returns it in
        /// .NET XML key form for RSACryptoServiceProvider.FromXmlString.
        /// </summary>
        public static string HPITPubKey
        {
            get
            {
                if (string.IsNullOrEmpty(pubKey))
                {
                    using (StreamReader sreader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedPEMPATH)))
                    {
                        PemReader pemReader = new PemReader(sreader);
                        // The cast requires the PEM to hold an RSA public key; any other object
                        // type throws InvalidCastException.
                        var rsaPub = (RsaKeyParameters)pemReader.ReadObject();
                        var rsaKey = new System.Security.Cryptography.RSACryptoServiceProvider();
                        // Converts the BouncyCastle key parameters to .NET RSAParameters so the
                        // key can be re-exported as XML.
                        rsaKey.ImportParameters(DotNetUtilities.ToRSAParameters(rsaPub));
                        // Passing false exports only the public modulus and exponent.
                        pubKey = rsaKey.ToXmlString(false);
                    }
                }
               return pubKey;

            }

        }

        /// <summary>
        /// Allows four backoff steps and clears the static current entitlements, so the first
        /// verified payload after construction is always loaded.
        /// </summary>
        public SmartHealthEngine()
        {
            this._retryCount = 4;
            _currentRetry = 0;
            currentEntitlements = null;
            cancellationToken = cancellationTokenSource.Token;
            stateCheck = new RegWindowsSetupStateCheck();
        }

        /// <summary>
        /// Cancelling the token makes the discovery loop's pending timer end early, and the loop
        /// then exits at its next cancellation check; persisting of entitled apps is stopped as
        /// well.
        /// </summary>
        public void StopOperations()
        {
            if (_isEngineRunning)
            {
                LOG.Debug("Stopping Smart Health Operations.");
                cancellationTokenSource.Cancel();
                Watcher.WatcherEngine.QuitPersitingEntitledApps();
                _isEngineRunning = false;
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or observe its exceptions. If setup
        /// is not finished, operations are disabled and the OOBE worker later runs BeforeOperations
        /// with the delayed start skipped; otherwise the two-minute delayed start applies.
        /// </summary>
        public async void Start()
        {
            if (!_isEngineRunning)
            {
                stateCheck.UpdateCurrentWindowsSetupState();
                if (stateCheck.SetupState != WindowsSetupStateCheck.WindowsSetupState.DONE)
                {
                    LOG.Info("Imaging or OOBE still in progress, will wait for process to finish.");
                    OperationUtils.DisableOperations(OperationUtils.OperationStatus.IMAGING_OR_OOBE_IN_PROGRESS);
                    await ImagingOOBEWatcherWorker();
                }
                else
                {
                    await BeforeOperations(false);
                }
            }
            else
            {
                LOG.Error("Could not start since engine is already running");
            }
        }

        /// <summary>
        /// skipDelayedStart is true only on the OOBE path, where the quiet period has already been
        /// applied. WatcherDelayedStart always returns true, so performOp stays true unless a
        /// cancelled delay throws out of this method.
        /// </summary>
        private async Task BeforeOperations(bool skipDelayedStart = false)
        {
            bool performOp = true;
            if(!skipDelayedStart)
            {
                performOp = await WatcherDelayedStart();
            }

            if (performOp)
            {
                // When the entry assembly is not at the installed SmartHealth path, consent is
                // watched at once; otherwise TPCore's state decides it.
                if (IsDriver())
                {
                    this.StartConsentMonitoring();
                }
                else
                {
                    LOG.Debug("SmartHealth starting to monitor TPCore service status");
                    await AsyncMonitorForTPCore();
                }
            }
        }

        /// <summary>
        /// Loops for the life of the process and checks no cancellation token. A running TPCore
        /// stops consent monitoring and operations; an absent TPCore starts monitoring; a stopped
        /// one must stay not running through IsTpCoreMissing's checks first. The UNKNOWN flag is
        /// never returned by GetTPCoreServiceStatus, so no branch handles it.
        /// </summary>
        private async Task AsyncMonitorForTPCore()
        {
            while (true)
            {
                TPCoreDetectionFlag tpcoreServiceStatus = GetTPCoreServiceStatus();

                // If TPCore is running we need to stop monitoring the consent record
                if (tpcoreServiceStatus == TPCoreDetectionFlag.TPCORE_INSTALLED_AND_RUNNING)
                {
                    this.StopConsentMonitoring();
                }
                // If TPCore is installed but NOT currently running we must ensure that the service is not temporarily stopped as part of an upgrade task
                else if (tpcoreServiceStatus == TPCoreDetectionFlag.TPCORE_INSTALLED_BUT_STOPPED)
                {
                    LOG.Debug("TPCore detected on device but not currently running");
                    // When TPCore is stopped, IsTpCoreMissing adds up to ten minutes to this
                    // cycle, so polls come about 15 minutes apart.
                    if (await IsTpCoreMissing())
                    {
                        this.StartConsentMonitoring();
                    }
                }
                // In this case the TPCore service is not installed on the device
                else if (tpcoreServiceStatus == TPCoreDetectionFlag.TPCORE_MISSING)
                {
                    // Repeated calls on each poll are harmless because StartConsentMonitoring
                    // checks IsMonitoringConsent.
                    this.StartConsentMonitoring();
                }

                await Task.Delay(MonitorTPCoreIntervalInMS);
            }
        }
        /// <summary>
        /// Checks repeatedly whether TPCore stays absent or stopped.
        /// </summary>
        private async Task<bool> IsTpCoreMissing()
        {
            // The wait comes before each check, so the first check is five minutes after the call.
            // Any running state returns false at once, and both a stopped and an absent service
            // count as missing.
            LOG.Debug("Ensuring TPCore is missing before enabling SmartHealth");
            int counter = 0;
            while (counter < TPCoreMonitoringMaxRetry)
            {
                await Task.Delay(MonitorTPCoreIntervalInMS);
                if (this.GetTPCoreServiceStatus() == TPCoreDetectionFlag.TPCORE_INSTALLED_AND_RUNNING)
                {
                    return false;
                }

                counter++;
            }

            return true;
        }

        /// <summary>
        /// Matches the exact, case-sensitive ServiceName among all installed services; every branch
        /// overwrites the UNKNOWN default.
        /// </summary>
        private TPCoreDetectionFlag GetTPCoreServiceStatus()
        {
            TPCoreDetectionFlag returnFlag = TPCoreDetectionFlag.UNKNOWN;

            ServiceController[] services = ServiceController.GetServices();
            var tpcService = services.FirstOrDefault(s => s.ServiceName == "IXVEVO TechPulse Core");

            // If service is not found, flag as missing
            if (tpcService == null)
            {
                returnFlag = TPCoreDetectionFlag.TPCORE_MISSING;
            }
            // If service is found and is currently running, we are done
            else if (tpcService.Status == ServiceControllerStatus.Running)
            {
                returnFlag = TPCoreDetectionFlag.TPCORE_INSTALLED_AND_RUNNING;
            }
            // If service IS present but NOT currently running we need to see if in the process of being upgraded
            else
            {
                returnFlag = TPCoreDetectionFlag.TPCORE_INSTALLED_BUT_STOPPED;
            }

            return returnFlag;
        }

        /// <summary>
        /// Subscribes the handler and starts periodic consent checks only on the first call; later
        /// calls do nothing until StopConsentMonitoring clears the flag.
        /// </summary>
        private void StartConsentMonitoring()
        {
            if (!IsMonitoringConsent)
            {
                LOG.Info("Monitoring consent record since TPCore is not present on device");

                ConsentManager consentManager = ConsentManager.GetInstance();
                consentManager.ConsentChanged += ConsentChanged;
                consentManager.CheckConsent(ConsentCheckIntervalInMin);
                IsMonitoringConsent = true;
            }
        }

        /// <summary>
        /// StopOperations runs even when monitoring was already off; it is itself guarded by
        /// _isEngineRunning, so a second call has no effect.
        /// </summary>
        private void StopConsentMonitoring()
        {
            if (IsMonitoringConsent)
            {
                LOG.Debug("Pausing monitoring of consent record since TPCore was detected");
                ConsentManager.GetInstance().StopConsentMonitoring();
                ConsentManager.GetInstance().ConsentChanged -= ConsentChanged;
                IsMonitoringConsent = false;
            }

            this.StopOperations();
        }

        /// <summary>
        /// Order matters: SetInitialState may end the process through a self-update, and the token
        /// must be replaced before the loop starts because a source cancelled earlier by
        /// StopOperations would make the loop exit on its first check. The loop is fire-and-forget,
        /// so _isEngineRunning becomes true as soon as it begins.
        /// </summary>
        private void StartOperations()
        {
            SetInitialState();
            ResetCancellationToken();
            AsyncDSQueryWithRetry();
            _isEngineRunning = true;
        }

        /// <summary>
        /// Only ConsentProvided starts operations; rejection and every other status stop them.
        /// </summary>
        private void ConsentChanged(object sender, ConsentChangeEventArgs args)
        {
            if (args.NewConsent == IXVEVO.SmartHealthLib.Enums.ConsentStatus.ConsentProvided)
            {
                LOG.Debug("Consent detected on device. Proceeding to query Discovery Service");
                StartOperations();
            }
            else if (args.NewConsent == IXVEVO.SmartHealthLib.Enums.ConsentStatus.ConsentRejected)
            {
                LOG.Debug("Consent record was not found. Update device consent if you wish to continue with operations.");
                StopOperations();
            }
            else
            {
                LOG.Error("Error in detecting consent record. Pausing operations.");
                StopOperations();
            }
        }

        private void ResetCancellationToken()
        {
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
        }

        /// <summary>
        /// Polls the setup state every two minutes until it reports DONE. A cancelled delay is
        /// swallowed, and the cancellation check after the loop then ends the worker before the
        /// quiet period starts.
        /// </summary>
        private async Task ImagingOOBEWatcherWorker()
        {
            while (stateCheck.SetupState != WindowsSetupStateCheck.WindowsSetupState.DONE)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(OOBECheckIntervalInMin), cancellationToken);
                }
                catch (OperationCanceledException) { }  
                stateCheck.UpdateCurrentWindowsSetupState();
            }
            if (cancellationToken.IsCancellationRequested)
            {
                LOG.Info("Shutdown requested, exiting worker.");
                return;
            }

            if (stateCheck.SetupState != WindowsSetupStateCheck.WindowsSetupState.DONE)
            {
                LOG.Warn("Warning, image state is not complete. Current state is:" + Enum.GetName(typeof(WindowsSetupStateCheck.WindowsSetupState), stateCheck.SetupState));
            }
            else
            {
                LOG.Info("Image state complete.");
            }
            // The IgnoreDelayedStart policy skips the 65-minute quiet period; otherwise operations
            // are marked QUIET_PERIOD for its length.
            if (IgnoreDelayStart() == true)
            {
                LOG.Debug("Skipping the delay after imaging/OOBE complete");
            }
            else
            {
                LOG.Info($"Moving forward with normal operation after pause of {DelayAfterImageComplete} minutes.");
                try
                {
                    OperationUtils.DisableOperations(OperationUtils.OperationStatus.QUIET_PERIOD);
                    await Task.Delay(TimeSpan.FromMinutes(DelayAfterImageComplete), cancellationToken);
                }
                catch (OperationCanceledException) { }
            }
            // Operations are re-enabled whether the quiet period finished, was skipped or was cut
            // short by cancellation.
            OperationUtils.EnableOperations();
            LOG.Info("Quiet period after OOBE done");
            // The delayed start is skipped because the quiet period already served that purpose.
            await BeforeOperations(true);
        }

        /// <summary>
        /// Runs until cancelled, checking the token only here at the top of each pass, since
        /// SetDSQueryTimer swallows cancellation and returns normally. Non-OK responses, failed
        /// verification and exceptions all wait a backoff delay and retry. Success waits the
        /// manifest's EntitlementCheckInterval minutes instead.
        /// </summary>
        private async void AsyncDSQueryWithRetry()
        {
            while (true)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    LOG.Debug("Cancellation was requested. Stopping discovery service query task.");
                    return;
                }

                try
                {
                    LOG.Info("Querying for entitlements.");
                    DeviceURLResponseResult deviceUrlResponse = await GetEntitlements();

                    if (deviceUrlResponse.ResponseCode != (int)HttpStatusCode.OK)
                    {
                        // ResponseCode 0 is logged as a query that never completed, as opposed to
                        // a server status code.
                        if (deviceUrlResponse.ResponseCode == 0)
                        {
                            LOG.Info("Discovery service query not completed; possible network issue.");
                        }
                        else
                        {
                            LOG.Info($"Discovery service query returned status code {deviceUrlResponse.ResponseCode}.");
                        }

                        double delayTime = GetExponentialDelayForCounter();
                        await SetDSQueryTimer(delayTime);
                        continue;
                    }

                    DeviceULRResponsePayload entitlements = deviceUrlResponse.ResponsePayload;

                    // A null payload throws inside VerifyNewEntitlements and returns false there,
                    // so it never reaches the lines below.
                    if (!VerifyNewEntitlements(entitlements))
                    {
                        LOG.Debug("New Entitlement verification failed.");
                        double delayTime = GetExponentialDelayForCounter();
                        await SetDSQueryTimer(delayTime);
                        continue;
                    }

                    // Tokens are sent on every verified reply, even when the entitlements are
                    // unchanged; only the watched-app reload below depends on a change.
                    SendNewEntitlements(entitlements);

                    if (entitlements != null && !entitlements.Equals(currentEntitlements))
                    {
                        LoadNewEntitlements(entitlements);
                    }

                    int delayInMinutes = ConfigManager.GetInstance().ManifestObject.Configuration.EntitlementCheckInterval;
                    // A verified reply resets backoff, so the next failure waits 4 minutes again.
                    _currentRetry = 0;
                    await SetDSQueryTimer(delayInMinutes);

                }
                catch (Exception e)
                {
                    LOG.Debug("Failed to obtain new entitlements - exception thrown.");
                    LOG.Debug(e.Message);

                    double delayTime = GetExponentialDelayForCounter();
                    await SetDSQueryTimer(delayTime);
                }
            }
        }

        /// <summary>
        /// Task.Delay throws TaskCanceledException when the token is cancelled; catching it makes
        /// the timer just end early, leaving the caller to check the token.
        /// </summary>
        private async Task SetDSQueryTimer(double timeInMinutes)
        {
            try
            {
                LOG.Debug($"Querying discovery service in {timeInMinutes} Minutes.");
                await Task.Delay(TimeSpan.FromMinutes(timeInMinutes), cancellationToken);
            }
            catch (TaskCanceledException)
            {

                LOG.Debug($"Cancelling DSQueryTimer of {timeInMinutes}");

            }

        }


        /// <summary>
        /// Builds a fresh DeviceULRCheck from the current discovery endpoint and token for each
        /// query. Any exception becomes an empty result object, which the loop treats as a non-OK
        /// response.
        /// </summary>
        public async Task<DeviceURLResponseResult> GetEntitlements()
        {
            try
            {
                DeviceULRCheck ulrCheck = new DeviceULRCheck(ConfigManager.GetInstance().GetDiscoveryServiceEndpoint());
                ulrCheck.SetCancellationToken(cancellationToken);
                return await ulrCheck.DoDeviceDiscovery();
            }
            catch
            {
                LOG.Error("Could not query discovery service.");
                return new DeviceURLResponseResult();
            }
        }

        /// <summary>
        /// It contains no await, so it runs to completion synchronously. currentEntitlements is set
        /// before remapping, so if mapping throws, the same payload is still treated as current and
        /// is not retried until a different one arrives.
        /// </summary>
        public async void LoadNewEntitlements(DeviceULRResponsePayload entitlements)
        {
            currentEntitlements = entitlements;
            try
            {
                LOG.Debug("Stopping Persistence due to entitlement changes.");
                Watcher.WatcherEngine.QuitPersitingEntitledApps();
                // The returned app list is not used here; mapping is done for its effect of
                // loading apps into the watcher.
                MapDSPayloadToManifest(currentEntitlements, ConfigManager.GetInstance().ManifestObject);
               
                Watcher.WatcherEngine.PersistEntitledApps();
                LOG.Debug("Persisting apps with new entitlements.");
                
            }
            catch (Exception e1)
            {
                LOG.Error(e1.Message);
            }
        }

        /// <summary>
        /// Unloads every persisted app, then for each service in the payload finds the manifest's
        /// client app names for that service name, resolves them against ConfigManager.ManifestApps
        /// and loads them with that service's JWT and server public key. An empty service map
        /// leaves nothing loaded and returns an empty list.
        /// </summary>
        public static List<Watcher.WatchedApp> MapDSPayloadToManifest(DeviceULRResponsePayload payload, ConfigManifest.ConfigManifest ManifestClientApps)
        {
            List<Watcher.WatchedApp> appsConfiguredForBatching = new List<Watcher.WatchedApp>();

            Watcher.WatcherEngine.UnloadPersistedApps();
            foreach (var service in payload.ServiceMapData)
            {
                var clientApps = ConfigManager.GetClientAppsForService(ConfigManager.GetClientAppsByServiceName(ManifestClientApps, service.ServiceName));
                var persistingClientApps = ConfigManager.GetClientAppsByNames(ConfigManager.ManifestApps, clientApps);
                Watcher.WatcherEngine.LoadPersistedApps(persistingClientApps, service.Jwt, service.ServerPublicKey);
                appsConfiguredForBatching.AddRange(persistingClientApps);
            }

            return appsConfiguredForBatching;
        }
       
        /// <summary>
        /// Handles only services named exactly "Techpulse" or "Smart Support". For each, it checks
        /// the tminstaller app for an update and sends the service JWT to its installer unless the
        /// token carries the ProtectTrace entitlement while the threshold key is not set. One
        /// exception ends processing of the remaining services and is logged only at Info level.
        /// </summary>
        public static void SendNewEntitlements(DeviceULRResponsePayload newEntitlements)
        {
            LOG.Info("SendNewEntitlements");
            try
            {
                var manifest = ConfigManager.GetInstance().ManifestObject;

                foreach (var service in newEntitlements.ServiceMapData)
                {
                    //SendToken will not be called in cases of  FLIP entitlement when threshold key is not provisioned
                    //Indicates that token is sent or not
                    bool bSendToken = true;
                    LOG.Info("New service.ServiceName " + service.ServiceName);
                    if (service.ServiceName == "Techpulse" || service.ServiceName == "Smart Support")
                    {
                        var clientApps = ConfigManager.GetClientAppsForService(ConfigManager.GetClientAppsByServiceName(manifest, service.ServiceName));
                        var persistingClientApps = ConfigManager.GetClientAppsByNames(ConfigManager.ManifestApps, clientApps);
                        var watchedApp = ConfigManager.GetWatchedAppByInstallerName("tminstaller", persistingClientApps);
                        if (watchedApp != null)
                        {
                            // Replaces the app's installer with a new Installer under the fixed
                            // name, carrying over its download URL, file name, folder, publisher
                            // and command parameters. The folder may hold environment variables,
                            // which are expanded for the update check.
                            watchedApp.Installer = new Watcher.Installer() { Name = "tminstaller", DownloadURL = watchedApp.Installer.DownloadURL, FileName = watchedApp.Installer.FileName, Folder = watchedApp.Installer.Folder, Publisher = watchedApp.Installer.Publisher, CommandParams = watchedApp.Installer.CommandParams };
                            UpdateManager.CheckForTAIUpdate(watchedApp.Installer.FileName, Environment.ExpandEnvironmentVariables(watchedApp.Installer.Folder), watchedApp.Installer.DownloadURL);
                        }
                        var serviceNames = new List<string>();
                        var tokenVal = new JwtTokenValidator(service.Jwt);
                        bool hasValue = false;
                        // jwtPayload is read only when validation succeeds; a null service list
                        // counts as empty.
                        bool hasValidToken = tokenVal.ValidateToken(out JwtTokenPayload jwtPayload);
                        LOG.Debug("FLIP support changes hasValidToken" + hasValidToken.ToString());
                        if (hasValidToken)
                        {
                            serviceNames.AddRange(jwtPayload.ServiceName ?? new List<string>());
                            foreach (var svc in serviceNames)
                            {
                                LOG.Debug("FLIP support changes serviceName :" + svc);
                            }
                            hasValue = serviceNames.Contains(FLIP_ENTITLEMENT);

                        }
                        if (hasValue)
                        {
                            LOG.Info("SendNewEntitlements: FLIP Entitled device");
                            // Example: a FLIP-ready device whose ThresholdKeyValue is true sets
                            // the flag to false and sends the token; a device that is not
                            // FLIP-ready keeps the status false, sets the flag and skips the
                            // token. The static flag changes only for tokens carrying
                            // ProtectTrace.
                            bool bThreshholdKeyStatus = false;
                            if (DeviceInformation.CheckIfDeviceFLIPReady())
                            {
                                bThreshholdKeyStatus = DeviceInformation.ThresholdKeyValue;
                            }
                            LOG.Info("SendNewEntitlements:bThreshholdKeyStatus " + bThreshholdKeyStatus.ToString());
                            if (!bThreshholdKeyStatus)
                            {
                                Watcher.WatcherEngine.isFlipwithNoThresholdKey = true;
                            }
                            else
                            {
                                Watcher.WatcherEngine.isFlipwithNoThresholdKey = false;
                            }
                            if (Watcher.WatcherEngine.isFlipwithNoThresholdKey)
                            {
                                LOG.Info("SendNewEntitlements: FLIP is not provisioned hence bSendToken = false;");
                                bSendToken = false;
                            }
                        }
                        // Without an app of that installer there is nothing to send the token to.
                        if(bSendToken && watchedApp != null)
                        {
                            SendJWTTOken(service.Jwt, watchedApp.Installer);
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                LOG.Info(" SendNewEntitlements failed with:" + e1.Message);
            }
        }
        /// <summary>
        /// Fire-and-forget: the caller does not wait for delivery, and the outcome is only logged.
        /// </summary>
        public static async void SendJWTTOken(string token, Watcher.Installer inst)
        {
            if (await inst.SendToken(token))
            {
                LOG.Info("SendJWTTOken success");
                
            }
            else
            {
                LOG.Error("SendJWTTOken failed");
            }
        }
        /// <summary>
        /// Walks the signing-key array from last to first. The last key is signed by the embedded
        /// root key, each earlier key i by key i+1, and key 0 must sign the raw service-map text.
        /// For example, with three keys: key 2 is checked with the root, key 1 with key 2, key 0
        /// with key 1, and then key 0 checks the map. Any failed signature returns false at once,
        /// and a null history, empty array or decode error ends in the catch with false.
        /// </summary>
        public static bool VerifyNewEntitlements(DeviceULRResponsePayload newEntitlements)
        {
            bool isValid = false;
            try
            {
                var signingKeysArray = newEntitlements.DiscoverySignatureHistory.SigningKeysArray;
                for (int i = signingKeysArray.Count - 1; i >= 0; i--)
                {
                    LOG.Info("Verifying PublicKeychain");
                    if (i == signingKeysArray.Count - 1)
                    {
                        LOG.Info("Verifying last public key signature in chain Using HPIT PublicKey.");
                        byte[] newPublicKeySignature = Convert.FromBase64String(signingKeysArray[i].PublicKeySignature);
                        byte[] newPublicKey = Convert.FromBase64String(signingKeysArray[i].PublicKey);
                        // PublicKey is base64 of base64 text: the outer decode yields ASCII
                        // base64, and the inner decode yields the DER key bytes that the root
                        // signature covers.
                        var pubKey = Convert.FromBase64String(Encoding.UTF8.GetString(newPublicKey, 0, newPublicKey.Length));
                        using (var rsaKey = new System.Security.Cryptography.RSACryptoServiceProvider())
                        {
                            rsaKey.FromXmlString(HPITPubKey);
                            rsaKey.ExportParameters(false);
                            // RSACryptoServiceProvider.VerifyData with a hash object uses PKCS#1
                            // v1.5 padding over a SHA-256 digest.
                            isValid = rsaKey.VerifyData(pubKey, new System.Security.Cryptography.SHA256CryptoServiceProvider(), newPublicKeySignature);
                            LOG.Info("last public key signature is valid:" + isValid.ToString());
                            if (!isValid)
                            {
                                return (isValid);
                            }
                        }
                    }
                    else
                    {
                        LOG.Info("Verifying remaining public key signatures in chain Using next PublicKey.");
                        byte[] newPublicKeySignature = Convert.FromBase64String(signingKeysArray[i].PublicKeySignature);
                        // Unlike the root check, chain signatures cover the UTF-8 bytes of the
                        // PublicKey field's text exactly as received, not the decoded key.
                        byte[] newPublicKey = Encoding.UTF8.GetBytes(signingKeysArray[i].PublicKey);

                        byte[] otherPubKey = Convert.FromBase64String(signingKeysArray[i + 1].PublicKey);
                        // Key i+1 is decoded twice and parsed by PublicKeyFactory as a DER
                        // SubjectPublicKeyInfo; a non-RSA key fails the cast and ends in the
                        // catch.
                        RSAParameters newRsakeyParams = DotNetUtilities.ToRSAParameters((RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(Encoding.UTF8.GetString(otherPubKey, 0, otherPubKey.Length))));
                        using (var rsaKey = new System.Security.Cryptography.RSACryptoServiceProvider())
                        {
                            rsaKey.ImportParameters(newRsakeyParams);
                            rsaKey.ExportParameters(false);
                            isValid = rsaKey.VerifyData(newPublicKey, new System.Security.Cryptography.SHA256CryptoServiceProvider(), newPublicKeySignature);
                            LOG.Info("other pubkey signature isValid" + isValid.ToString());
                            if (!isValid)
                            {
                                return (isValid);
                            }
                        }
                    }
                }
                // An empty array skips the loop, and this index then throws, so no payload without
                // signing keys can pass.
                byte[] Pubkey = Convert.FromBase64String(signingKeysArray[0].PublicKey);
                RSAParameters rsakeyParams = DotNetUtilities.ToRSAParameters((RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(Encoding.UTF8.GetString(Pubkey, 0, Pubkey.Length))));
                using (var rsaKey = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    rsaKey.ImportParameters(rsakeyParams);
                    rsaKey.ExportParameters(false);
                    byte[] newServiceMapSignatureByteArray = Convert.FromBase64String(newEntitlements.DiscoverySignatureHistory.ServiceMapSignature);
                    // The signature is checked against the raw text in
                    // DeviceULRCheck.rawservice_map_data rather than a re-serialised payload, so
                    // this depends on that static field holding the text that matches this
                    // payload.
                    byte[] serviceMapPayloadByteArray = Encoding.UTF8.GetBytes(DeviceULRCheck.rawservice_map_data);
                    isValid = rsaKey.VerifyData(serviceMapPayloadByteArray, new System.Security.Cryptography.SHA256CryptoServiceProvider(), newServiceMapSignatureByteArray);
                }
                LOG.Info("service map data isvalid" + isValid.ToString());
            }
            catch(Exception e1)
            {
                LOG.Error("Exception in  VerifyNewEntitlements" + e1.Message);
            }
            return isValid;
        }

        /// <summary>
        /// Each call advances the step: 1 → 2^2 = 4 minutes, 2 → 8, 3 → 16, 4 → 32; once
        /// _currentRetry reaches _retryCount, every further call returns 1440 minutes until a
        /// success resets the counter.
        /// </summary>
        public double GetExponentialDelayForCounter()
        {
            if (_currentRetry < _retryCount)
            {
                _currentRetry++;
                LOG.Debug($"Retry attempt {_currentRetry} at querying discovery service.");
                double delayInMinutes = Math.Pow(2, _currentRetry + 1);
                return delayInMinutes;
            }
            else
            {
                LOG.Debug("Too many queries to discovery service.");
                return 60 * 24; // A day from now
            }
        }

        /// <summary>
        /// Always returns true. A cancelled token makes Task.Delay throw
        /// OperationCanceledException, which is not caught here and propagates to BeforeOperations.
        /// </summary>
        private async Task<bool> WatcherDelayedStart()
        {
            bool delayStart = true;

            try
            {
                delayStart = !IgnoreDelayStart();
            }
            catch (Exception e1)
            {
                LOG.Error("Exception in delayed start: " + e1.Message);
            }

            if (delayStart)
            {
                LOG.Info($"Delaying for {DelayedStartIntervalInMin} minutes.");
                await Task.Delay(TimeSpan.FromMinutes(DelayedStartIntervalInMin), cancellationToken);
            }

            return true;
        }

        /// <summary>
        /// Registry.GetValue yields the default false when the value is absent and null when the
        /// key is absent; null makes ToString throw, which the catch turns into false. Only a value
        /// whose text is "true" in any case counts, so a DWORD 1 does not.
        /// </summary>
        private bool IgnoreDelayStart()
        {
            try
            {
                var ignoreDelayedStart = Microsoft.Win32.Registry.GetValue(Constants.SHPoliciesRegistryPath, "IgnoreDelayedStart", false);

                if (ignoreDelayedStart.ToString().ToLower() == "true")
                {
                    LOG.Debug("Skipping delayed start.");
                    return true;
                }

                return false;
            }
            catch (Exception e1)
            {
                LOG.Error("Exception in reading delayed start: " + e1.Message);
                return false;
            }
        }

        #region Checking update

        /// <summary>
        /// Returns true whenever the entry assembly's location differs, by exact case-sensitive
        /// comparison, from zalleria.exe under Program Files\IXVEVO\IXVEVO TechPulse SmartHealth.
        /// </summary>
        public static bool IsDriver()
        {
            string programFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string SmarthealthPath = Path.Combine(programFilesDir, @"IXVEVO\IXVEVO TechPulse SmartHealth",@"zalleria.exe");
            return Assembly.GetEntryAssembly().Location != SmarthealthPath;
        }
        /// <summary>
        /// Self-update runs only from the installed path. A successful update ends the process with
        /// Environment.Exit(0), so nothing after this call in SetInitialState runs.
        /// </summary>
        public static void CheckForSHUpdate()
        {
            if (IsDriver() == true)
            {
                LOG.Debug("Service is detected to be currently running as driver! Not checking for client-updates.");
                return;
            }
            else
            {
                LOG.Debug("Service is detected to be currently running as an executable! Proceeding with client-updates.");
                string updateEndPoint = ConfigManager.GetInstance().GetUpdateEndPoint();
                LOG.Info("OnCustomCommand config update UpdateEndPoint is:" + updateEndPoint);
                if (UpdateManager.CheckForUpdate(updateEndPoint))
                {
                    LOG.Info("New smarthealth binary found updating.");
                    if (UpdateManager.UpdateSmarthHealthService(updateEndPoint))
                    {
                        LogWrapper.WriteLog("Exiting...letting new binary take over.");
                        Environment.Exit(0);
                    }
                    else
                    {
                        LogWrapper.WriteLog("Failed to update Smart Health.");
                    }
                }
            }
        }

        #endregion

        #region Registry Update task
        /// <summary>
        /// Looks up the task by name in all folders. An existing task has each trigger whose
        /// repetition interval, truncated to whole minutes, differs from updateInterval restarted
        /// from now with the new interval and is re-registered. A missing task is created from
        /// scratch. Any exception is logged and swallowed.
        /// </summary>
        public static void RegisterUpdateTask(string TaskSchedulerName, int updateInterval)
        {
            try
            {
                LOG.Debug("TraceIn");
                // Get the service on the local machine
                using (TaskService ts = new TaskService())
                {

                    using (Microsoft.Win32.TaskScheduler.Task existingTask = ts.FindTask(TaskSchedulerName, true))
                    {
                        if (existingTask != null)
                        {
                            LOG.Info("Updating existing scheduler task.");
                            TaskDefinition newTd = existingTask.Definition;
                            foreach (var trigger in existingTask.Definition.Triggers)
                            {
                                LOG.Debug("Comparing existing interval : " + trigger.Repetition.Interval.ToString() + " and new Update interval :" + updateInterval.ToString());
                                if ((int)trigger.Repetition.Interval.TotalMinutes != updateInterval)
                                {
                                    LOG.Debug("Update interval has been changed hence updating the existing task.");
                                    DateTime now = DateTime.Now;
                                    DateTime result;
                                    // Formatting and re-parsing now drops fractional seconds, so
                                    // 10:15:30.742 becomes 10:15:30; the fallback keeps the
                                    // untrimmed time.
                                    if (DateTime.TryParseExact(now.ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
                                    {
                                        trigger.StartBoundary = result;
                                    }
                                    else
                                    {
                                        trigger.StartBoundary = DateTime.Now;
                                    }
                                    trigger.Repetition.Interval = TimeSpan.FromMinutes(updateInterval);
                                    ts.RootFolder.RegisterTaskDefinition(TaskSchedulerName, newTd);
                                    LOG.Debug("Updating existing scheduler end");
                                }
                            }
                        }
                        if (existingTask == null)
                        {
                            LOG.Info("RegisterUpdateTask Create new task in scheduler.");
                            TaskDefinition td = ts.NewTask();
                            td.RegistrationInfo.Description = "Smarth Health Updater Scheduler. It will run after configured hours completed after its successful run: ";
                            TimeTrigger tt = new TimeTrigger();
                            DateTime now = DateTime.Now;
                            DateTime result;
                            if (DateTime.TryParseExact(now.ToString("yyyyMMddHHmmss"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
                            {
                                tt.StartBoundary = result;
                            }
                            else
                            {
                                tt.StartBoundary = DateTime.Now;
                            }
                            LogWrapper.WriteLog("** Change update interval:" + updateInterval.ToString());
                            tt.Repetition.Interval = TimeSpan.FromMinutes(updateInterval);
                            td.Triggers.Add(tt);
                            // Battery, idle and network restrictions and the time limit are
                            // removed, and StartWhenAvailable lets a missed run start later.
                            td.Settings.StopIfGoingOnBatteries = false;
                            td.Settings.DisallowStartIfOnBatteries = false;
                            td.Settings.RunOnlyIfIdle = false;
                            td.Settings.RunOnlyIfNetworkAvailable = false;
                            td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                            td.Settings.StartWhenAvailable = true;
                            // sc control delivers 211, a value in the user-defined 128–255 range,
                            // to the zalleriaservice service as a custom command.
                            td.Actions.Add(new ExecAction("cmd.exe", "/C sc control zalleriaservice 211", null));
                            // Registered under the SYSTEM service account so the task can send
                            // control codes to the service.
                            ts.RootFolder.RegisterTaskDefinition(TaskSchedulerName, td, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount, null);
                            LogWrapper.WriteLog(" Create new task sucess");
                        }
                    }
                }

                LOG.Debug("TraceOut");
            }
            catch (Exception e)
            {
                LOG.Error("RegisterUpdateTask exception : " + e.Message);
            }
        }

        #endregion
        /// <summary>
        /// Runs first in SetInitialState so that the update check and the interval read from
        /// ConfigManager come after the manifest load.
        /// </summary>
        private void LoadConfigFile()
        {
            // Loading the manifest
            ConfigManager.GetInstance().LoadData();
        }
        /// <summary>
        /// Checks for a self-update first, since a successful update exits the process. Otherwise
        /// it registers or adjusts SmartHealthUpdateTask to repeat every configured interval in
        /// minutes.
        /// </summary>
        private void CheckAndRegisterUpdate()
        {
            // Checking for the Upadate
            
            CheckForSHUpdate();
            LOG.Debug("RegisterUpdateTask");
            ConfigManager cfg = ConfigManager.GetInstance();
            LOG.Debug("CheckForUpdate GetUpdateInterval");
            int iUpdateInterval = cfg.GetUpdateInterval();
            LOG.Debug("Default updateInterval read from default json is:" + iUpdateInterval.ToString());
            LOG.Debug("Default test Interval :" + iUpdateInterval.ToString());
            RegisterUpdateTask("SmartHealthUpdateTask", iUpdateInterval);
        }
        /// <summary>
        /// Order: load the manifest, check for updates and register the update task, then re-enable
        /// operations.
        /// </summary>
        private void SetInitialState()
        {
            LoadConfigFile();
            // Checking for the Upadate
            CheckAndRegisterUpdate();
            // Enable Operations
            OperationUtils.EnableOperations();

        }

    }
}
