namespace IXVEVO.Watcher
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using IXVEVO.SmartHealth.ConfigManifest;

    /// <summary>
    /// A manifest app with its installer, and the token and server key of the service that
    /// entitles it.
    /// </summary>
    public class WatchedApp
    {
        public WatchedApp(AppItem app, AppInstallerItem installer)
        {
            Name = app.Name;
            FileList = app.FileList ?? new List<FileItem>();
            if (installer != null)
            {
                Installer = new Installer
                {
                    Name = installer.Name,
                    DownloadURL = installer.DownloadURL,
                    FileName = installer.FileInfo?.FileName,
                    Folder = installer.FileInfo?.Folder,
                    Publisher = installer.FileInfo?.Publisher,
                    CommandParams = installer.CommandParams
                };
            }
        }

        public string Name { get; }

        /// <summary>
        /// The files whose presence means the app is installed.
        /// </summary>
        public List<FileItem> FileList { get; }

        public Installer Installer { get; set; }

        public string Token { get; set; }

        public string ServerKey { get; set; }

        public bool IsInstalled => FileList.All(file => File.Exists(Environment.ExpandEnvironmentVariables(file.FullPath)));
    }
}
