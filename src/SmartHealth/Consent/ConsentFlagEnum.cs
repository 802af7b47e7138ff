namespace IXVEVO.SmartHealth.Consent
{
    /// <summary>
    /// The consent values SetConsent writes under the Consent policy key. AllowTPEntitlements is
    /// stored as AllowTechpulseEntitlementChecks.
    /// </summary>
    public enum ConsentFlagEnum
    {
        AllowSupport,
        AllowProductEnhancement,
        AllowMarketing,
        AllowTPEntitlements
    }
}
