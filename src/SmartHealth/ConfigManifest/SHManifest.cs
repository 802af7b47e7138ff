namespace IXVEVO.SmartHealth.ConfigManifest
{
    using IXVEVO.SmartHealth.DeviceULR;
    using Newtonsoft.Json;
    using System.Collections.Generic;

    /// <summary>
    /// SHManifest describes the structure of the manifest containing things such as the apps we can monitor, installers, entitlements
    /// </summary>
    public class SHManifest
    {
        /// <summary>
        /// Entitlements provides a list of services that is used to verify if the service has been entitled
        /// </summary>
        [JsonProperty]
        public List<ServiceMapItem> Entitlements { get; private set; }

        /// <summary>
        /// Apps is the list of applications that we are watching
        /// </summary>
        [JsonProperty]
        public List<AppItem> Apps { get; private set; }

        /// <summary>
        ///  AppInstallers is the list of installers used to install the application based on what we are missing
        /// </summary>
        [JsonProperty]
        public List<AppInstallerItem> AppInstallers { get; private set; }
    }
}
