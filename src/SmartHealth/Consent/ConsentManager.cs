namespace IXVEVO.SmartHealth.Consent
{
    using IXVEVO.SmartHealth.CustomExceptions;
    using IXVEVO.SmartHealthLib;
    using IXVEVO.SmartHealthLib.Enums;
    using log4net;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Carries the status that triggered a ConsentChanged event, before the stored status is
    /// updated.
    /// </summary>
    public class ConsentChangeEventArgs : EventArgs
    {
        public ConsentChangeEventArgs(ConsentStatus newConsent)
        {
            this.NewConsent = newConsent;
        }

        public ConsentStatus NewConsent { get; }
    }

    /// <summary>
    /// ConsentManager is used to enable / disable SmartHealth and interact with the Consent registry keys directly
    /// </summary>
    public class ConsentManager
    {
        #region Constructor and Variables

        /// <summary>
        /// Raised only when a poll finds a status different from the stored one.
        /// </summary>
        public event EventHandler<ConsentChangeEventArgs> ConsentChanged;

        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConsentManager));

        /// <summary>
        /// Lazy creation is thread-safe by default, so the instance is built once however many
        /// threads ask first.
        /// </summary>
        private static readonly Lazy<ConsentManager> _ConsentInstance =
            new Lazy<ConsentManager>(() =>
            {
                return new ConsentManager();
            });

        /// <summary>
        /// Registry Key name used to set Support Flag
        /// </summary>
        private static String keyName = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\IXVEVO\\Consent";

        /// <summary>
        /// Registry Key Name used to set TechPulseFlag
        /// </summary>
        private static String techPulseKey = "AllowTechpulseEntitlementChecks";

        /// <summary>
        /// Registry value name for consent managed
        /// </summary>
        private static String managedValue = "Managed";

        //Registry Value Name used to store the Installer Name for Consent Tracking

        /// <summary>
        /// Registry Value Name used to store the Installer Name for Consent Tracking
        /// </summary>
        private static String consentSource = "ConsentSource";

        /// <summary>
        /// Value used to enable support for Stats Collection & Stats Upload
        /// </summary>
        private static String supportFlag = "AllowSupport";

        /// <summary>
        /// Value used to write accepted in registry when reg key value is True
        /// </summary>
        private static String Accepted = "Accepted";

        /// <summary>
        /// Private object for locking
        /// </summary>
        private static readonly object instanceLock = new object();
        /// <summary>
        /// Static, so it is shared by every instance; a change seen by one instance suppresses the
        /// event on the others.
        /// </summary>
        private static IXVEVO.SmartHealthLib.Enums.ConsentStatus ConsentStatus = IXVEVO.SmartHealthLib.Enums.ConsentStatus.Undefined;

        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private CancellationToken cancellationToken;
        #endregion

        #region Set Consent
        /// <summary>
        /// SetConsent is used to set the consent registry keys. 
        /// The application needs to have admin privilege in order to access the registry keys. This information can be queried once the key is set.
        /// </summary>
        /// <param name="isManaged">True - if the SmartHealth application is wiped and reinstalled by deleting the registry. This will prevent the users from 
        /// enabling / disabling the feature from Utility page.
        /// False - This will set a registry value to indicate that the "Manged" registry key has been set with the current state.</param>
        public static void SetConsent(List<ConsentFlagEnum> consentTypes, bool isManaged = true)
        {
            // An empty list is rejected before any registry write, so Managed is never set alone.
            if (consentTypes.Count == 0)
            {
                throw new SetConsentException("Received empty consent list");
            }
            
            try
            {
                // Managed is written before the flags, so a failure partway still leaves the key
                // marked as managed.
                if (isManaged)
                {
                    Registry.SetValue(keyName, managedValue, "True");
                }

                bool didSetConsentSource = false;
                foreach (ConsentFlagEnum consent in consentTypes)
                {
                    // Flags already set are skipped, so repeated calls write nothing new for them.
                    // AllowTPEntitlements is read back under the value it is written to.
                    if (!(consent == ConsentFlagEnum.AllowTPEntitlements ? IsTPEntitlementsAllowed() : IsConsentFlagSet(consent)))
                    {
                        //TechPulse is a special case
                        if (consent == ConsentFlagEnum.AllowTPEntitlements)
                        {
                            // This flag stores "True" rather than Accepted, matching the
                            // case-insensitive "true" read elsewhere.
                            Registry.SetValue(keyName, techPulseKey, "True");
                        }
                        else
                        {
                            Registry.SetValue(keyName, consent.ToString(), Accepted);
                        }
                        // ConsentSource is written once, and only when at least one flag was newly
                        // set.
                        if (!didSetConsentSource)
                        {
                            Registry.SetValue(keyName, consentSource, "Smart Health Installer");
                            didSetConsentSource = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any registry failure, such as missing admin rights, is wrapped with its message
                // only; earlier writes are not undone.
                throw new SetConsentException("Failed setting consent: " + ex.Message);
            }
        }
        #endregion


        #region Get Consent

        public static ConsentManager GetInstance()
        {
            ConsentManager cm;

            // The static Lazy is assigned at type load and never null, so this branch does not run
            // in practice.
            if (_ConsentInstance == null)
            {
                lock (instanceLock)
                {
                    cm = _ConsentInstance.Value;
                }
            }
            else
            {
                return _ConsentInstance.Value;
            }

            return cm;
        }
        private bool GetSupportFlagValue()
        {
            return IsConsentFlagSet(ConsentFlagEnum.AllowSupport);
        }

        private static bool IsTPEntitlementsAllowed()
        {
            return (Registry.GetValue(keyName, techPulseKey, "") ?? "").ToString().ToLower() == "true";
        }

        private bool GetTPEntitlementsValue()
        {
            return IsTPEntitlementsAllowed();
        }

        /// <summary>
        /// returns true if either consent for support (AllowSupport) or techpulse entitlements (AllowTechpulseEntitlements) is allowed,
        /// or the device opts into the thresholds policy.
        /// </summary>
        public ConsentStatus IsAllowedToOperate()
        {
            // Operation is rejected only when support, entitlement checks and the BIOS threshold
            // key are all absent; any one of them is enough.
            if (!GetSupportFlagValue()
                && !GetTPEntitlementsValue()
                && !DeviceInformation.ThresholdKeyValue)
            {
                return ConsentStatus.ConsentRejected;
            }

            return ConsentStatus.ConsentProvided;
        }

        /// <summary>
        /// A fresh source is needed because a cancelled token stays cancelled; reusing it would end
        /// the next loop at once.
        /// </summary>
        private void ResetCancellationToken()
        {
            cancellationTokenSource = new CancellationTokenSource();
            cancellationToken = cancellationTokenSource.Token;
        }

        public async Task CheckConsent(int checkInterval)
        {
            // Each call replaces the source, so a loop started earlier can no longer be stopped by
            // StopConsentMonitoring.
            ResetCancellationToken();

            while (true)
            {
                try
                {
                    // Cancellation during the delay is swallowed below and then seen here on the
                    // next pass, which ends the loop.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    // The first poll after the status is Undefined always raises the event, since
                    // it returns only Provided or Rejected.
                    ConsentStatus newStatus = IsAllowedToOperate();
                    if (newStatus != ConsentStatus)
                    {
                        // Handlers run before the stored status changes, so one that throws leaves
                        // the status as it was and the next poll raises the event again; the
                        // exception is not caught here.
                        ConsentChanged?.Invoke(this, new ConsentChangeEventArgs(newStatus));
                        ConsentStatus = newStatus;
                    }                        
                    // The interval is in minutes; zero means polling with no delay.
                    await Task.Delay(TimeSpan.FromMinutes(checkInterval), cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    // Noop as this exception is expected
                }
            }
        }

        /// <summary>
        /// Action to take when opted out
        /// </summary>
        public void StopConsentMonitoring()
        {
            LOG.Debug("Pausing consent monitoring");
            // Resetting to Undefined makes the next started loop raise ConsentChanged on its first
            // poll.
            ConsentStatus = ConsentStatus.Undefined;
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// API that checks only the support consent flag.
        /// </summary>
        /// <returns>true if Support is consented </returns>
        public bool IsConsentProvided()
        {
            return GetSupportFlagValue();
        }

        /// <summary>
        /// Returns true if the flag is set with value as 'Accepted'. Else, returns false.
        /// </summary>
        public static bool IsConsentFlagSet(ConsentFlagEnum consentFlag)
        {
            try
            {
                // A missing value yields null, and ToString then throws; the catch below turns
                // that into false.
                string consentFlagString = Registry.GetValue(keyName, consentFlag.ToString(), null).ToString();
                if (string.IsNullOrEmpty(consentFlagString))
                {
                    return false;
                }

                // The comparison is case-sensitive, so "accepted" counts as not consented.
                if (consentFlagString != Accepted)
                {
                    return false;
                }

                return true;
            }
            catch (ArgumentException ex)
            {
                //This is not always a bad thing, its just we are in managed mode and this flag is not set
                LOG.Debug(string.Format("{0} consent has not been provided {1} ", consentFlag.ToString(), ex.InnerException));
                return false;
            }
            catch (Exception ex)
            {
                //Other uncaught exceptions indicate you haven't got consent
                LOG.Debug(string.Format("ConsentException: {0}{1} ", ex.Message, ex.InnerException));
                return false;
            }
        }

        /// <summary>
        /// Get source of consent/tracking registry key. Useful for triaging SmartHealth reg key errors. Returns null if not set.
        /// </summary>
        public string GetConsentSource()
        {
            try
            {
                // A missing value throws on ToString, which is caught and returned as null.
                return Registry.GetValue(keyName, consentSource, null).ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Resets ConsentStatus to Undefined, so that it can trigger a ConsentChanged event on interval or on start.
        /// </summary>
        public static void SetConsentToUnknown()
        {
            // The next poll then sees a change and raises ConsentChanged whatever the current
            // registry state is.
            ConsentStatus = ConsentStatus.Undefined;
        }
    }
}
