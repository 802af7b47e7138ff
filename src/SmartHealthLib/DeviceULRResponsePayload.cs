using IXVEVO.SmartHealth.DeviceULR;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// Discovery response body. JSON keys are in snake_case and mapped through JsonProperty.
    /// </summary>
    public class DeviceULRResponsePayload
    {
        [JsonProperty("service_map_data")]
        public List<IXVEVO.SmartHealth.DeviceULR.ServiceMapItem> ServiceMapData
        {
            get;
            set;
        }

        [JsonProperty("discovery_signature_chain")]
        public DiscoverySignatureChain DiscoverySignatureHistory
        {
            get;
            set;
        }


        public static DeviceULRResponsePayload Deserialize(string inputString)
        {
            return JsonConvert.DeserializeObject<DeviceULRResponsePayload>(inputString);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Equality looks only at the service map, item by item and in order. The signature chain
        /// is not compared. A missing service map equals only another missing one.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !GetType().Equals(obj.GetType()))
            {
                return false;
            }

            DeviceULRResponsePayload other = (DeviceULRResponsePayload)obj;
            return ServiceMapData == other.ServiceMapData
                || (ServiceMapData != null && other.ServiceMapData != null && ServiceMapData.SequenceEqual(other.ServiceMapData));
        }
    }
}
