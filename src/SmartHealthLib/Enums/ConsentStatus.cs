namespace IXVEVO.SmartHealthLib.Enums
{
    /// <summary>
    /// What the consent registry values allow; Undefined until the first check.
    /// </summary>
    public enum ConsentStatus
    {
        Undefined,
        ConsentProvided,
        ConsentRejected
    }
}
