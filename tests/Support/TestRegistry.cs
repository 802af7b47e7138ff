using System;
using System.IO;
using Microsoft.Win32;

namespace zalleria.Tests.Support
{
    /// <summary>
    /// Points Mono's machine registry at a folder of the test run, before the first registry use,
    /// and clears the keys the program writes.
    /// </summary>
    public static class TestRegistry
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "zalleria-tests-" + Guid.NewGuid().ToString("N"));

        public const string ConsentKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\IXVEVO\Consent";
        public const string SmartHealthKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\IXVEVO\IXVEVO SmartHealth";
        public const string SetupStateKey = @"HKEY_LOCAL_MACHINE\SYSTEM\Setup\State";

        static TestRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
        }

        public static void Use()
        {
        }

        public static void Reset()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\IXVEVO", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\Setup", false);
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
