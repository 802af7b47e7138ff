/*
 * JSON-deserialized entry mapping an entitlement name to its included apps; JsonProperty lets the
 * private setters be filled.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.SmartHealth.ConfigManifest
{
    public class ServiceMapItem
    {
        [JsonProperty]
        public string EntitlementName { get; private set; }
        [JsonProperty]
        public List<IncludedAppItem> IncludedApps { get; private set; }

        public class IncludedAppItem
        {
            private string _name;
            /// <summary>
            /// App and Name share one backing field, so either JSON key sets it, and the key read
            /// last wins.
            /// </summary>
            [JsonProperty]
            public string App { get => _name; private set => _name = value; }
            [JsonProperty]
            public string Name { get => _name; private set => _name = value; }
        }

    }
}
