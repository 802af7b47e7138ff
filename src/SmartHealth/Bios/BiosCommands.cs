namespace IXVEVO.SmartHealth.Bios
{
    /// <summary>
    /// Commands of the BIOS WMI interface (hpqBDataIn.Command).
    /// </summary>
    public enum BiosCommands : uint
    {
        /// <summary>
        /// Lists the BIOS key entries; an entry whose first byte is 0x80 is a threshold key.
        /// </summary>
        BIOSKeyCmd = 0x20
    }

    /// <summary>
    /// Size of the data the BIOS returns; the number selects the method hpqBIOSInt{size}.
    /// </summary>
    public enum SizeOut : uint
    {
        SIZE_0 = 0,
        SIZE_4096 = 4096
    }
}
