namespace IXVEVO.SmartHealth.ConfigManifest
{
    using Newtonsoft.Json;

    /// <summary>
    /// SHConfiguration describe the configuration that makes up the manifest
    /// </summary>
    public class SHConfiguration
    {
        /// <summary>
        /// UpdateCheckInterval controls when we make a call to check for an update 
        /// </summary>
        [JsonProperty]
        public int UpdateCheckInterval { get; private set; }

        /// <summary>
        /// PriorityEntitlementCheckInterval is the time we check all priority apps for entitlement
        /// </summary>
        [JsonProperty]
        public int PriorityEntitlementCheckInterval { get; private set; }

        /// <summary>
        /// EntitlementCheckInterval is the time we check all apps for entitlement
        /// </summary>
        [JsonProperty]
        public int EntitlementCheckInterval { get; private set; }

        /// <summary>
        /// TotalRetryAttempts describes the total amount of time we should retry when a failure has occurred
        /// </summary>
        [JsonProperty]
        public int TotalRetryAttempts { get; private set; }

        /// <summary>
        /// GracePeriodInterval is the time we have to wait before allowing the services to start reporting on events. 
        /// This is how long the cold start lasts
        /// </summary>
        [JsonProperty]
        public int GracePeriodInterval { get; private set; }
    }
}
