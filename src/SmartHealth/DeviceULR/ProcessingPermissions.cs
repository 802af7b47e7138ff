namespace IXVEVO.SmartHealth.DeviceULR
{
    using System;
    using IXVEVO.SmartHealth.Consent;
    using IXVEVO.SmartHealthLib;
    using log4net;
    using Microsoft.Win32;

    /// <summary>
    /// ProcessingPermissions defines what we can or cannot do for a particular driver/ service / device.
    /// </summary>
    public class ProcessingPermissions
    {
        /// <summary>
        /// Whether we can process/send this info to IXVEVO. Based on TechPulse Consent
        /// </summary>
        public bool SupportOptin;

        /// <summary>
        /// Whether we can use the TechPulse entitlements API or not. Based on TechPulseEntitlement API consent
        /// </summary>
        public bool AllowTechpulseEntitlementChecks;

        /// <summary>
        /// This is the OEM policy controlled through the BIOS.
        /// If this is true, then we can bypass entitlement checks and not send info to IXVEVO, but still get the alerts via the SmartHealth toast notifications
        /// </summary>
        public bool ThresholdKeysPresent;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ProcessingPermissions()
        {
            // Support opt-in only reflects the AllowSupport flag, read through a new
            // ConsentManager each time.
            this.SupportOptin = getSupportOptin();

            // A missing value yields the empty string, so the flag stays false; the comparison
            // ignores case, so "True" and "TRUE" both enable checks.
            var techPulseData = (Registry.GetValue(ProcessingPermissions.consentKeyName, ProcessingPermissions.techPulseKey, "") ?? "").ToString().ToLower();
            this.AllowTechpulseEntitlementChecks = techPulseData == "true";

            // A failed threshold key read must not abort construction, so it falls back to false.
            try
            {
                this.ThresholdKeysPresent = DeviceInformation.ThresholdKeyValue;
            }
            catch (Exception e)
            {
                LOG.Debug("Exception in GetThresholdBiosKeyStatus" + e.Message);
                this.ThresholdKeysPresent = false;
            }
        }

        /// <summary>
        /// API that creates an instance of the ConsentManager class and calls check consent api
        /// </summary>
        /// <returns>true - if both the TechPulse consent and RCE consent flags are set</returns>
        /// <returns>false - if either or both are unset</returns>
        public static bool getSupportOptin()
        {
            // A new manager is created per call rather than the shared instance; only registry
            // state is consulted.
            ConsentManager cm = new ConsentManager();
            bool SupportDeviceOptIn = cm.IsConsentProvided();
            LOG.Info("Support Opt In set by registry key.");
            return SupportDeviceOptIn;
        }

        #region Private Resources
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProcessingPermissions));

        /// <summary>
        /// The registry key path (ends in 'Consent') that contains the TechPulse and RCE consent flags that will be written. Path: HKEY_LOCAL_MACHINE\SOFTWARE\Policies\IXVEVO\Consent
        /// </summary>
        public static String consentKeyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\IXVEVO\\Consent";

        /// <summary>
        /// The name of the Techpulse registry value
        /// </summary>
        public static String techPulseKey = "AllowTechpulseEntitlementChecks";
        #endregion
    }
}
