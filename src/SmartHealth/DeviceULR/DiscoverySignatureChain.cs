/*
 * Maps a JSON signature chain onto a service map signature string and a list of signing keys. The
 * JsonProperty attributes bind the snake_case JSON names, such as signing_keys, to these
 * properties.
 */
namespace IXVEVO.SmartHealth.DeviceULR
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class DiscoverySignatureChain
    {
        [JsonProperty("service_map_signature")]
        public string ServiceMapSignature { get; set; }

        [JsonProperty("signing_keys")]
        public List<SigningKeys> SigningKeysArray { get; set; }

        public class SigningKeys
        {
            [JsonProperty("public_key")]
            public string PublicKey { get; set; }

            [JsonProperty("public_key_signature")]
            public string PublicKeySignature { get; set; }

            [JsonProperty("final")]
            public string Final { get; set; }
        }
    }
}
