namespace IXVEVO.SmartHealthLib.Enums
{
    /// <summary>
    /// HPBIOS_BIOSEvent Category; the BIOS sends a number from 1 to 32, kept as it is.
    /// </summary>
    public enum BiosEventCategory
    {
        Unknown = 0
    }

    /// <summary>
    /// HPBIOS_BIOSEvent Severity, numbered as CIM's perceived severity.
    /// </summary>
    public enum BiosEventSeverity
    {
        Unknown = 0,
        Informational = 2,
        Minor = 4,
        Major = 5,
        Fatal = 7
    }

    /// <summary>
    /// HPBIOS_BIOSEvent Status, numbered as CIM's operational status.
    /// </summary>
    public enum BiosEventStatus
    {
        Unknown = 0,
        Other = 1,
        OK = 2,
        Degraded = 3,
        Error = 6
    }
}
