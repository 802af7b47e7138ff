/*
 * Checks that device identity, the pin and ids derived from it, BIOS settings, the threshold key
 * and BIOS events all come from the WMI device data named by TestMachine's environment variable.
 * The constructor points the registry and WMI at the test folder and sample device, then clears
 * the program's keys. Dispose clears them again, so each test in the "registry" collection starts
 * from the same state. A test that needs a different device wraps its reads in
 * TestMachine.UseDevice, which points WMI at an edited copy until it is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.SmartHealth.Bios;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using zalleria.Tests.Support;

namespace zalleria.Tests.SmartHealthLib
{
    /// <summary>
    /// Device identity and BIOS reads through WMI, answered by the stand-in from stubs/device.json.
    /// </summary>
    [Collection("registry")]
    public class DeviceInformationTests : IDisposable
    {
        /// <summary>
        /// The BIOS UUID and serial number of the sample device, as the assertions below expect
        /// them.
        /// </summary>
        private const string Uuid = "4C4C4544-0042-3510-8052-B7C04F4E3232";
        private const string Serial = "5CG1234XYZ";

        /// <summary>
        /// Use makes TestMachine's static constructor set the registry path and device variable
        /// before the first registry access here. Reset then removes keys an earlier test left
        /// behind.
        /// </summary>
        public DeviceInformationTests()
        {
            TestMachine.Use();
            TestMachine.Reset();
        }

        /// <summary>
        /// Clearing again keeps this class's registry values from reaching the next test in the
        /// collection.
        /// </summary>
        public void Dispose()
        {
            TestMachine.Reset();
        }

        [Fact]
        public void IdentityValuesAndHashesComeFromTheDevice()
        {
            Assert.Equal(Serial, DeviceInformation.GetSerialNumber());
            Assert.Equal(Uuid, DeviceInformation.GetUUID());
            Assert.Equal(Uuid, DeviceInformation.GetUuidUsingSmbios());
            Assert.Equal("IXVEVO", DeviceInformation.GetManufacturer());
            Assert.Equal("IXVEVO Notebook 14", DeviceInformation.GetModel());
            Assert.Equal("2X7U1EA#ABD", DeviceInformation.GetSKU());
            // The pin and both ids are derived values compared as fixed strings, so a change to
            // how the library computes them, or to the sample device, fails this test.
            Assert.Equal("P4gXpxzpvtUNQJNvRfMLfH1oybTsyso13HwPnb3HfYc=", DeviceInformation.GetDPin());
            Assert.Equal("mG17JCTjOW2lHLL4Im7c3B2_Etty-S3heQAgA8YsL7o", DeviceInformation.GetDeviceId());
            Assert.Equal("DHg982_2w_mRQ5P9JXbEFxNX_2hC5MuhmjV7_7D0Z-8", DeviceInformation.GetSNRId());

            // The request is serialized and parsed back so each field is checked by its JSON name.
            var request = JObject.Parse(DeviceULRRequest.CreateDPINRequest(DeviceInformation.GetDPin(), DeviceInformation.GetDeviceId()).ToJson());
            Assert.Equal("dpin", (string)request["pinType"]);
            Assert.Equal(DeviceInformation.GetDPin(), (string)request["pin"]);
            Assert.Equal(Serial, (string)request["serial_number"]);
            Assert.Equal(Uuid, (string)request["bios_uuid"]);
        }

        [Fact]
        public void AllowTestParamsReplacesUuidAndSkuFromTheRegistry()
        {
            // With AllowTestParams set to "true", GetUUID and GetSKU return testUUID and testSKU
            // instead of the device's values.
            Registry.SetValue(TestMachine.SmartHealthKey, "AllowTestParams", "true");
            Registry.SetValue(TestMachine.SmartHealthKey, "testUUID", "TEST-UUID");
            Registry.SetValue(TestMachine.SmartHealthKey, "testSKU", "TESTSKU#1");

            Assert.Equal("TEST-UUID", DeviceInformation.GetUUID());
            Assert.Equal("TESTSKU#1", DeviceInformation.GetSKU());

            // The test values stay cached, so the device's own are put back the same way.
            Registry.SetValue(TestMachine.SmartHealthKey, "testUUID", Uuid);
            Registry.SetValue(TestMachine.SmartHealthKey, "testSKU", "2X7U1EA#ABD");
            // These reads refill the cache with the device's values; without them, later tests in
            // this process would get TEST-UUID and TESTSKU#1.
            DeviceInformation.GetUUID();
            DeviceInformation.GetSKU();
        }

        [Fact]
        public void BadSerialNumberIsReplacedByTheUuidInTheDpinRequest()
        {
            // Null, a value starting with a space, and one containing "N/A" are bad; "n/a" on its
            // own is not.
            Assert.True(DeviceInformation.IsBadSerialNumber(null));
            Assert.True(DeviceInformation.IsBadSerialNumber(" 12345X"));
            Assert.True(DeviceInformation.IsBadSerialNumber("SN N/A"));
            Assert.False(DeviceInformation.IsBadSerialNumber("n/a"));
            Assert.False(DeviceInformation.IsBadSerialNumber(Serial));

            // The first Win32_BIOS entry gets a serial the library rejects. The request is built
            // in a fresh domain so the serial comes from this edited device and not from the
            // cache.
            using (TestMachine.UseDevice(device => device["root\\cimv2"]["Win32_BIOS"][0]["SerialNumber"] = "To be filled by O.E.M."))
            {
                var request = JObject.Parse(InFreshDomain(() => DeviceULRRequest.CreateDPINRequest(DeviceInformation.GetDPin(), DeviceInformation.GetDeviceId()).ToJson()));
                // With the serial rejected, serial_number falls back to the BIOS UUID.
                Assert.Equal(Uuid, (string)request["serial_number"]);
            }
        }

        [Fact]
        public void ThresholdKeyIsTheEntryMarked0x80()
        {
            Assert.False(DeviceInformation.ThresholdKeyValue);

            // A 40-byte reply, zero except byte 0 set to 2 and byte 34 set to 0x80. The assertion
            // below expects ThresholdKeyValue to see it without a fresh domain.
            var secondEntryMarked = new byte[40];
            secondEntryMarked[0] = 2;
            secondEntryMarked[34] = 0x80;
            // Each byte is cast to int so that it is stored as a JSON number.
            using (TestMachine.UseDevice(device => device["methods"]["hpqBIOSInt4096"]["32"]["Data"] = new JArray(secondEntryMarked.Select(b => (int)b))))
            {
                Assert.True(DeviceInformation.ThresholdKeyValue);
            }

            // A nonzero rwReturnCode of 5 makes ExecuteWmiMethod report failure and return null
            // data, even though Data is present.
            using (TestMachine.UseDevice(device => device["methods"]["hpqBIOSInt4096"]["32"] = JObject.Parse("{\"rwReturnCode\":5,\"Data\":[1,128]}")))
            {
                Assert.False(new WmiInterface().ExecuteWmiMethod(BiosCommands.BIOSKeyCmd, 1, 0, SizeOut.SIZE_4096, null, out var data));
                Assert.Null(data);
            }
        }

        [Fact]
        public void FlipReadinessAndBiosSettingsAreReadFromTheBios()
        {
            Assert.True(DeviceInformation.CheckIfDeviceFLIPReady());
            Assert.Equal("ASSET-0042", BiosReader.GetBiosSettingString("Asset Tracking Number"));
            Assert.Equal("Enabled", BiosReader.GetBiosSettingSelectedEnum("Remote Device Management Status"));
            // A missing setting gives an empty string from GetBiosSettingString but an
            // ArgumentException from GetBiosSettingSelectedEnum.
            Assert.Equal(string.Empty, BiosReader.GetBiosSettingString("Missing"));
            Assert.Throws<ArgumentException>(() => BiosReader.GetBiosSettingSelectedEnum("Missing"));

            // Setting the first BIOS setting instance's Value to "Permanently Disabled" makes the
            // device not FLIP ready.
            using (TestMachine.UseDevice(device => device["root\\IXVEVO\\InstrumentedBIOS"]["HP_BIOSSetting"][0]["Value"] = "Permanently Disabled"))
            {
                Assert.False(DeviceInformation.CheckIfDeviceFLIPReady());
            }
        }

        [Fact]
        public void BiosEventReachesTheSubscriber()
        {
            // The variable names the folder the event monitor reads; the JSON file written there
            // is expected to arrive as one BIOS event.
            var folder = Directory.CreateDirectory(Path.Combine(TestMachine.Folder, "events")).FullName;
            Environment.SetEnvironmentVariable("ZALLERIA_WMI_EVENTS", folder);
            BiosWmiEventArgs received = null;
            EventHandler<BiosWmiEventArgs> handler = (sender, args) => received = args;
            BiosEventMonitor.BiosConfigurationChangeEvent += handler;
            try
            {
                File.WriteAllText(Path.Combine(folder, "HPBIOS_BIOSEvent-1.json"),
                    "{\"InstanceName\":\"ThresholdKey\",\"Active\":true,\"Name\":\"ThresholdKey\",\"Description\":\"Threshold Key\",\"Category\":3,\"Severity\":5,\"Status\":99}");

                // Delivery is not immediate, so the test polls for up to 10 seconds.
                Assert.True(SpinWait.SpinUntil(() => received != null, 10000));
                Assert.Equal("ThresholdKey", received.InstanceName);
                Assert.True(received.Active);
                // BiosSettingName carries the JSON Description, not its Name.
                Assert.Equal("Threshold Key", received.BiosSettingName);
                // Category is compared as the raw number 3, while Severity 5 is expected to map to
                // Major.
                Assert.Equal((BiosEventCategory)3, received.Category);
                Assert.Equal(BiosEventSeverity.Major, received.Severity);
            }
            finally
            {
                // The event is static, so the handler is removed even when an assertion fails;
                // otherwise it would outlive the test.
                BiosEventMonitor.BiosConfigurationChangeEvent -= handler;
            }
        }

        /// <summary>
        /// DeviceInformation caches what it reads once, so a different device is read in a new
        /// application domain.
        /// </summary>
        private static string InFreshDomain(Func<string> read)
        {
            // The new domain reuses this domain's setup, so it loads the same assemblies and
            // configuration.
            var domain = AppDomain.CreateDomain("fresh device", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("read", read);
                // The callback captures nothing, because DoCallBack must cross into the other
                // domain. It reads the delegate from domain data and stores its string there for
                // this domain to fetch.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("result", ((Func<string>)AppDomain.CurrentDomain.GetData("read"))()));
                return (string)domain.GetData("result");
            }
            finally
            {
                // Unloading discards the domain together with everything it cached.
                AppDomain.Unload(domain);
            }
        }
    }
}
