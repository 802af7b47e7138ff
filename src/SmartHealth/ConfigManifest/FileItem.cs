namespace IXVEVO.SmartHealth.ConfigManifest
{
    using System.IO;
    using Newtonsoft.Json;

    /// <summary>
    /// FileItem describes an object that consists of a filename placed at a location.
    /// </summary>
    public class FileItem
    {
        /// <summary>
        /// FileName provides containds the name of the file
        /// </summary>
        [JsonProperty]
        public string FileName { get; private set; }

        /// <summary>
        /// Folder provides the folder or path of the file)
        /// </summary>
        [JsonProperty]
        public string Folder { get; private set; }

        /// <summary>
        /// Publisher of the file
        /// </summary>
        [JsonProperty]
        public string Publisher { get; private set; }

        /// <summary>
        /// Property used to create the fullpath of the file
        /// </summary>
        public string FullPath
        {
            // Throws when Folder or FileName is null; a rooted FileName replaces Folder entirely.
            get { return Path.Combine(this.Folder, FileName); }
        }
    }

    /// <summary>
    /// WinServiceItem is an extension of a File Item, it describes a file but also the windows service that the file corresponds to.
    /// This is used to stop / start windows services when we are updating dll's
    /// </summary>
    public class WinServiceItem : FileItem
    {
        /// <summary>
        /// ServiceName is the name of the windows service
        /// </summary>
        [JsonProperty]
        public string ServiceName { get; private set; }
    }
}
