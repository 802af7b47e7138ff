namespace IXVEVO.SmartHealth
{
    /// <summary>
    /// State of the TechPulse Core service, which takes over consent monitoring when it runs.
    /// </summary>
    public enum TPCoreDetectionFlag
    {
        UNKNOWN,
        TPCORE_MISSING,
        TPCORE_INSTALLED_AND_RUNNING,
        TPCORE_INSTALLED_BUT_STOPPED
    }
}
