namespace IXVEVO.SmartHealth.ConfigManifest
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Describes an app in the Config/manifest file
    /// </summary>
    public class AppItem
    {
        /// <summary>
        /// Name of the app
        /// </summary>
        [JsonProperty]
        public string Name { get; private set; }

        /// <summary>
        /// App Installer the name is tied to . Used while running the install reg key. Like silent install
        /// </summary>
        [JsonProperty]
        public string AppInstaller { get; private set; }

        /// <summary>
        /// File list is used to check for existence or deletion of files
        /// </summary>
        [JsonProperty]
        public List<FileItem> FileList { get; private set; }

        /// <summary>
        /// Windows services varible which describes an app in the manifest to be a windows service
        /// </summary>
        [JsonProperty]
        public List<WinServiceItem> WinServices { get; private set; }
    }
}
