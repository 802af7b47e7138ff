namespace IXVEVO.SmartHealth.Bios
{
    using IXVEVO.SmartHealthLib.Enums;

    /// <summary>
    /// Describes one BIOS flag event; EventName mirrors InstanceName.
    /// </summary>
    public class BiosWmiEventArgs : System.EventArgs
    {
        /// <summary>
        /// The name of the bios flag which triggered the event
        /// </summary>
        public string InstanceName { get; set; }

        /// <summary>
        /// Current bios flag state. "true" or "false"
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// Event name is same as InstanceName
        /// </summary>
        public string EventName { get; set; }

        /// <summary>
        /// Bios category is a value from 1 to 32.
        /// </summary>
        public BiosEventCategory Category { get; set; }

        /// <summary>
        /// Bios Severity is a value between Informational, Minor, Major, Fatal
        /// </summary>
        public BiosEventSeverity Severity { get; set; }

        /// <summary>
        /// Bios Event status
        /// </summary>
        public BiosEventStatus Status { get; set; }

        /// <summary>
        /// Key name used by UEFI 2.x
        /// </summary>
        public string BiosSettingName { get; set; }
    }
}
