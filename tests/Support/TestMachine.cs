using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace zalleria.Tests.Support
{
    /// <summary>
    /// Points Mono's machine registry at a folder of the test run, before the first registry use,
    /// and WMI at the sample device; clears the keys the program writes.
    /// </summary>
    public static class TestMachine
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "zalleria-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// stubs/device.json, which the WMI stand-in answers from.
        /// </summary>
        public static readonly string DeviceFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.json");

        public const string DeviceVariable = "ZALLERIA_WMI_DEVICE";

        public const string ConsentKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\IXVEVO\Consent";
        public const string SmartHealthKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\IXVEVO\IXVEVO SmartHealth";
        public const string SetupStateKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";

        static TestMachine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
            Environment.SetEnvironmentVariable(DeviceVariable, DeviceFile);
        }

        public static void Use()
        {
        }

        public static void Reset()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\IXVEVO", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup", false);
        }

        /// <summary>
        /// Until disposed, WMI answers from a copy of the sample device with the change made.
        /// </summary>
        public static IDisposable UseDevice(Action<JObject> change)
        {
            var device = JObject.Parse(File.ReadAllText(DeviceFile));
            change(device);
            var file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(Folder);
            File.WriteAllText(file, device.ToString());
            Environment.SetEnvironmentVariable(DeviceVariable, file);
            return new Restore(() => Environment.SetEnvironmentVariable(DeviceVariable, DeviceFile));
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _restore;

            public Restore(Action restore)
            {
                _restore = restore;
            }

            public void Dispose() => _restore();
        }

        /// <summary>
        /// What a device that finished setup and has support consent holds.
        /// </summary>
        public static void SetUpConsentedDevice()
        {
            Reset();
            Registry.SetValue(SetupStateKey, "ImageState", "IMAGE_STATE_COMPLETE");
            Registry.SetValue(SmartHealthKey, "IgnoreDelayedStart", "true");
            Registry.SetValue(ConsentKey, "AllowSupport", "Accepted");
        }

        /// <summary>
        /// Mono writes registry changes to its files a little later; another process reads the
        /// files, so the keys it needs are written now.
        /// </summary>
        public static void Flush(params string[] keys)
        {
            foreach (var key in keys)
            {
                using (var opened = Registry.LocalMachine.OpenSubKey(key.Substring(key.IndexOf('\\') + 1)))
                {
                    opened?.Flush();
                }
            }
        }
    }
}
