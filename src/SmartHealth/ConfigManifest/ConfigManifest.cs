namespace IXVEVO.SmartHealth.ConfigManifest
{
    using IXVEVO.Watcher;
    using log4net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// Class that holds the configManifest/manifest. The structure of the manifest 
    /// </summary>
    public class ConfigManifest
    {
        /// <summary>
        /// Configuration or SHConfiguration hold the config information
        /// </summary>
        [JsonProperty]
        public SHConfiguration Configuration { get; private set; }

        /// <summary>
        /// Manifest or SHManifest hold the manifest information
        /// </summary>
        [JsonProperty]
        public SHManifest Manifest { get; private set; }

        /// <summary>
        /// LOG for logging
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ConfigManifest));

        /// <summary>
        /// ManifestApps variable which is used to list the apps 
        /// </summary>
        public static List<WatchedApp> ManifestApps = new List<WatchedApp>();

        /// <summary>
        /// Creates the manifest JSON object
        /// </summary>
        /// <param name="manifest">the manifest text</param>
        public static ConfigManifest LoadConfigManifest(string manifest)
        {
            // Malformed JSON makes Parse throw; nothing is caught here.
            return LoadConfigManifest(JObject.Parse(manifest));
        }

        /// <summary>
        /// Creates the manifest JSON object
        /// </summary>
        /// <param name="jsonObject">the actual JSON object</param>
        public static ConfigManifest LoadConfigManifest(JObject jsonObject)
        {
            // Accepts either a wrapped form Payload.SmartHealth or a bare SmartHealth root; a
            // missing SmartHealth node leads to a null-reference failure.
            if (jsonObject.ContainsKey("Payload"))
            {
                return jsonObject["Payload"]["SmartHealth"].ToObject<ConfigManifest>();
            }
            return jsonObject["SmartHealth"].ToObject<ConfigManifest>();
        }

        /// <summary>
        /// Print the string version of the manifest 
        /// </summary>
        /// <returns>internal state of the manifest</returns>
        public string GetConfigManifestText()
        {
            // Serializes the public properties only, so the static ManifestApps and the logger are
            // left out.
            return JsonConvert.SerializeObject(this);
        }
    }
}
