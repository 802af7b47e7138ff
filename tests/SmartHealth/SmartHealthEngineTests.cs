/*
 * Drives SmartHealthEngine from registry state: how image states map to setup states, the setup
 * gate and quiet period, consent starting and stopping discovery, retry delays, and refusing
 * entitlements that have no root key. Start's loops run in the background, so the tests poll the
 * operation status value, LogCapture text and LocalHttpServer requests, each with a timeout. The
 * registry is reset before and after every test.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using IXVEVO.SmartHealth;
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.SetupState;
using IXVEVO.SmartHealthLib.Utils;
using Microsoft.Win32;
using Xunit;
using zalleria.Tests.Support;

namespace zalleria.Tests.SmartHealth
{
    [Collection("registry")]
    public class SmartHealthEngineTests : IDisposable
    {
        public SmartHealthEngineTests()
        {
            TestMachine.Use();
            EntryAssembly.Use();
            TestMachine.Reset();
        }

        public void Dispose()
        {
            TestMachine.Reset();
        }

        /// <summary>
        /// Start is async void and its loops never end; outside xunit's context the test does not
        /// wait for them.
        /// </summary>
        private static void StartOutsideTestContext(SmartHealthEngine engine)
        {
            // Start is passed as an Action, so Wait returns once Start reaches its first await
            // that does not complete at once.
            System.Threading.Tasks.Task.Run(() => engine.Start()).Wait();
        }

        [Fact]
        public void SetupStateGateHoldsOperationsUntilImageStateIsComplete()
        {
            var stateCheck = new RegWindowsSetupStateCheck();
            // Select is lazy: the lambda runs during ToArray below, one state after another, so
            // each registry write comes just before its read. The null entry leaves ImageState
            // unset after the reset, which gives UNKNOWN.
            var states = new[] { null, "IMAGE_STATE_UNDEPLOYABLE", "IMAGE_STATE_SPECIALIZE_RESEAL_TO_OOBE", "IMAGE_STATE_COMPLETE" }.Select(imageState =>
            {
                if (imageState != null)
                {
                    Registry.SetValue(TestMachine.SetupStateKey, "ImageState", imageState);
                }
                stateCheck.UpdateCurrentWindowsSetupState();
                return stateCheck.SetupState;
            });
            Assert.Equal(new[] { WindowsSetupStateCheck.WindowsSetupState.UNKNOWN, WindowsSetupStateCheck.WindowsSetupState.IMAGING, WindowsSetupStateCheck.WindowsSetupState.OOBE, WindowsSetupStateCheck.WindowsSetupState.DONE }, states.ToArray());

            // While setup runs, the engine only records why operations are off; once it is done,
            // the quiet period follows. The setup state is read again at once instead of every two
            // minutes.
            Registry.SetValue(TestMachine.SetupStateKey, "ImageState", "IMAGE_STATE_SPECIALIZE_RESEAL_TO_OOBE");
            // An accepted AllowSupport value means consent is present once the gate opens.
            Registry.SetValue(TestMachine.ConsentKey, "AllowSupport", "Accepted");
            string OperationStatus() => (string)Registry.GetValue(Constants.SHPoliciesRegistryPath, OperationUtils.OperationStatusValueName, null);
            SmartHealthEngine StartCheckingSetupAtOnce()
            {
                var engine = new SmartHealthEngine();
                // The private field is set to 0 on this instance only, so the setup state is read
                // again with no wait.
                typeof(SmartHealthEngine).GetField("OOBECheckIntervalInMin", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, 0);
                // Not awaited; the caller waits through the registry and the log.
                System.Threading.Tasks.Task.Run(() => engine.Start());
                return engine;
            }

            using (var log = new LogCapture())
            {
                StartCheckingSetupAtOnce();

                Assert.True(SpinWait.SpinUntil(() => OperationStatus() == "IMAGING_OR_OOBE_IN_PROGRESS", 5000));
                Assert.Contains("Imaging or OOBE still in progress", log.Text);
                Assert.DoesNotContain("Monitoring consent record", log.Text);

                Registry.SetValue(TestMachine.SetupStateKey, "ImageState", "IMAGE_STATE_COMPLETE");
                Assert.True(SpinWait.SpinUntil(() => OperationStatus() == "QUIET_PERIOD", 5000));
                // The quiet period after OOBE is 65 minutes, so consent monitoring has not started
                // yet.
                Assert.Contains("Moving forward with normal operation after pause of 65 minutes.", log.Text);
                Assert.DoesNotContain("Monitoring consent record", log.Text);
            }

            // With IgnoreDelayedStart there is no quiet period: once setup is done, the engine goes on
            // to monitor consent.
            Registry.SetValue(TestMachine.SetupStateKey, "ImageState", "IMAGE_STATE_SPECIALIZE_RESEAL_TO_OOBE");
            Registry.SetValue(TestMachine.SmartHealthKey, "IgnoreDelayedStart", "true");
            using (var log = new LogCapture())
            {
                var engine = StartCheckingSetupAtOnce();

                Assert.True(log.WaitFor("Imaging or OOBE still in progress"));
                Registry.SetValue(TestMachine.SetupStateKey, "ImageState", "IMAGE_STATE_COMPLETE");
                // The log text is passed as the failure message.
                Assert.True(log.WaitFor("Monitoring consent record since TPCore is not present on device"), log.Text);
                Assert.Contains("Quiet period after OOBE done", log.Text);
                // The private StopConsentMonitoring ends the monitoring loop this engine started,
                // so it does not outlive the test.
                typeof(SmartHealthEngine).GetMethod("StopConsentMonitoring", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(engine, null);
            }
        }

        [Fact]
        public void ConsentStartsOperationsAndItsRemovalStopsThem()
        {
            TestMachine.SetUpConsentedDevice();
            // Setting QUIET_PERIOD before Start lets the check below show that the value is
            // removed once operations begin.
            Registry.SetValue(Constants.SHPoliciesRegistryPath, OperationUtils.OperationStatusValueName, "QUIET_PERIOD");
            using (var log = new LogCapture())
            {
                // The test config points the discovery endpoint at port 18085.
                using (var server = new LocalHttpServer(HttpStatusCode.Forbidden, port: 18085))
                {
                    StartOutsideTestContext(new SmartHealthEngine());

                    Assert.True(SpinWait.SpinUntil(() => server.Requests.Count > 0, 15000), log.Text);
                    Assert.Contains("\"pinType\":\"dpin\"", server.Requests.First().Body);
                    Assert.Null(Registry.GetValue(Constants.SHPoliciesRegistryPath, OperationUtils.OperationStatusValueName, null));
                    // Four minutes is the first retry delay, as the retry test shows.
                    Assert.True(log.WaitFor("Querying discovery service in 4 Minutes."));
                    Assert.Contains("Discovery service query returned status code 403.", log.Text);

                    // Deleting the consent key and then running a fresh check makes that check
                    // find no record, which stops the discovery task. The check's task is
                    // discarded, and monitoring is stopped again afterwards.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\IXVEVO\Consent");
                    var consentManager = ConsentManager.GetInstance();
                    consentManager.StopConsentMonitoring();
                    _ = consentManager.CheckConsent(5);
                    consentManager.StopConsentMonitoring();

                    Assert.True(log.WaitFor("Stopping discovery service query task."));
                    Assert.Contains("Consent record was not found.", log.Text);
                }
            }
        }

        [Fact]
        public void DiscoveryRetryDelayDoublesThenWaitsADay()
        {
            var engine = new SmartHealthEngine();

            // Each call moves the engine's counter forward: 4, 8, 16, 32, and from the fifth call
            // on, 1440.
            Assert.Equal(new double[] { 4, 8, 16, 32, 1440, 1440 }, Enumerable.Range(0, 6).Select(i => engine.GetExponentialDelayForCounter()));
        }

        [Fact]
        public void EntitlementsAreRefusedWithoutARootKey()
        {
            // The payload has a signing key but no root key, so verification fails; an empty
            // payload fails too.
            var payload = DeviceULRResponsePayload.Deserialize(
                "{\"service_map_data\":[{\"service_name\":\"Techpulse\",\"service_jwt_token\":\"a.b.c\"}]," +
                "\"discovery_signature_chain\":{\"service_map_signature\":\"AAAA\",\"signing_keys\":[{\"public_key\":\"QUFBQQ==\",\"public_key_signature\":\"AAAA\"}]}}");

            Assert.False(SmartHealthEngine.VerifyNewEntitlements(payload));
            Assert.False(SmartHealthEngine.VerifyNewEntitlements(new DeviceULRResponsePayload()));
        }
    }
}
