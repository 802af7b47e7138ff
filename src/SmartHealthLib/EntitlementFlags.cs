/*
 * Captures two flags sent inside a DPIN request: whether the AllowSupport consent flag is set, as
 * "True" or "False", and whether the registry marks a test site. Both are read once, in the
 * constructor.
 */
using IXVEVO.SmartHealth.Consent;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;

namespace IXVEVO.SmartHealthLib
{
    public class EntitlementFlags
    {
        /// <summary>
        /// Registry.GetValue takes the full path including the hive name.
        /// </summary>
        public static string isTestAppsiteRegPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\MellaDor\IXVEVO Touchpoint Manager";
        public static string isTestAppsiteRegKey = @"isTestAppsite";

        public string BIOSSmartSupportStatus;
        public bool isTestAppsite;

        public EntitlementFlags()
        {
            BIOSSmartSupportStatus = GetBiosSmartSupportStatusValue();
            isTestAppsite = GetIsTestAppSiteValue();
        }

        private static bool GetIsTestAppSiteValue()
        {
            bool isTestAppsite = false;
            try
            {
                // GetValue returns null when the key is missing, so ToString throws and the catch
                // gives false. A missing value returns the "" default. Only "true", in any letter
                // case, counts.
                isTestAppsite = String.Equals(Registry.GetValue(isTestAppsiteRegPath, isTestAppsiteRegKey, "").ToString(), "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                isTestAppsite = false;
            }

            return isTestAppsite;
        }

        private static string GetBiosSmartSupportStatusValue()
        {
           return ConsentManager.IsConsentFlagSet(ConsentFlagEnum.AllowSupport).ToString();
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }

}
