namespace IXVEVO.SmartHealth.ConfigManifest
{
    using Newtonsoft.Json;

    /// <summary>
    /// Describes an installer in the manifest/Config file
    /// </summary>
    public class AppInstallerItem
    {
        /// <summary>
        /// Name of the installer
        /// </summary>
        [JsonProperty]
        public string Name { get; private set; }

        /// <summary>
        /// DownloadURL link of the installer to download
        /// </summary>
        [JsonProperty]
        public string DownloadURL { get; private set; }

        /// <summary>
        /// FileInfo which contains file items
        /// </summary>
        [JsonProperty]
        public FileItem FileInfo { get; private set; }

        /// <summary>
        /// CommandParams provides the params for the installer. This is provided externaly for the service to run
        /// </summary>
        [JsonProperty]
        public string CommandParams { get; private set; }
    }
}
