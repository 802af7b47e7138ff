namespace IXVEVO.SmartHealth.Bios
{
    using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
    using log4net;

    /// <summary>
    /// Reads a BIOS WMI setting. Used to constantly monitor for thresholds if the bios setting does not return an Event.
    /// </summary>
    public class BiosReader
    {
        static readonly string BiosEnumPath = @"root\IXVEVO\InstrumentedBIOS:HPBIOS_BIOSEnumeration";
        static readonly string BiosStringPath = @"root\IXVEVO\InstrumentedBIOS:HPBIOS_BIOSString";

        /// <summary>
        /// The settings class is read through the string data field, not the enumeration field.
        /// </summary>
        static readonly string BiosSettingsPath = @"root\IXVEVO\InstrumentedBIOS:HP_BIOSSetting";

        static readonly string BiosEnumDataField = "CurrentValue";
        static readonly string BiosStringDataField = "Value";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(BiosReader));

        /// <summary>
        /// Get a string value from the bios
        /// </summary>
        /// <param name="settingName">The value to get</param>
        public static string GetBiosSettingString(string settingName)
        {
            try
            {
                return WmiUtils.GetBIOSSetting<string>(BiosStringPath, settingName, BiosStringDataField);
            }
            catch
            {
                LOG.Error("Could not read Bios Flag. Setting the flag to Undefined.");
            }
            // An empty string stands for both a failed read and an empty setting.
            return string.Empty;
        }

        public static string GetBiosSettingValue(string settingName)
        {
            try
            {
                return WmiUtils.GetBIOSSetting<string>(BiosSettingsPath, settingName, BiosStringDataField);
            }
            catch
            {
                LOG.Error("Could not read Bios Flag. Setting the flag to Undefined.");
            }
            // A failed read returns the empty string, the same as an empty setting value.
            return string.Empty;
        }

        /// <summary>
        /// Get the current value of the BIOS Enumeration setting. Keep in mind this is an enum!
        /// </summary>
        /// <param name="settingName">The value to get</param>
        public static string GetBiosSettingSelectedEnum(string settingName)
        {
            // No catch here, so WMI failures reach the caller, unlike the string readers.
            return WmiUtils.GetBIOSSetting<string>(BiosEnumPath, settingName, BiosEnumDataField);
        }
    }
}
