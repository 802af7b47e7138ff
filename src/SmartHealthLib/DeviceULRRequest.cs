/*
 * Builds and serializes the JSON body of a cpin or dpin request with Newtonsoft.Json. Every member
 * is set to drop nulls, so a CPIN request holds only its type and pin. CreateDPINRequest fills in
 * hardware identity, enrollment state, entitlement flags and permissions.
 */
using IXVEVO.SmartHealth.DeviceULR;
using log4net;
using Newtonsoft.Json;
using System.Reflection;

namespace IXVEVO.SmartHealthLib
{
    public class DeviceULRRequest
    {
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The values the two factory methods write to pinType.
        /// </summary>
        private const string CPIN_TYPE = "cpin";
        private const string DPIN_TYPE = "dpin";

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string pinType { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string pin { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string deviceId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string bios_uuid { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string serial_number { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string product_sku { get; set; }

        /// <summary>
        /// A private field that is still serialized, because JsonProperty makes Newtonsoft.Json
        /// include private members; left null, as in a CPIN request, it is dropped.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        private bool? TPEnrollStatus;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public EntitlementFlags entitlementFlags { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ProcessingPermissions permission { get; set; }
        /// <summary>
        /// A CPIN request carries only pinType and pin. Every other property stays null and is
        /// dropped from the JSON.
        /// </summary>
        public static DeviceULRRequest CreateCPINRequest(string cpin)
        {
            return new DeviceULRRequest
            {
                pinType = CPIN_TYPE,
                pin = cpin,
            };
        }

        public static DeviceULRRequest CreateDPINRequest(string dpin, string deviceid)
        {
            DeviceULRRequest request = new DeviceULRRequest();
            request.pinType = DPIN_TYPE;
            request.pin = dpin;
            request.deviceId = deviceid;
            // Identity fields come from DeviceInformation's cached getters, so the test-mode
            // registry values for UUID and SKU apply here too.
            request.bios_uuid = DeviceInformation.GetUUID();
            request.serial_number = DeviceInformation.GetSerialNumber();
            // A rejected serial is replaced by the UUID, the same substitution GetSNRId makes
            // before hashing.
            if (DeviceInformation.IsBadSerialNumber(request.serial_number))
            {
                LOG.Info("invalid serial number hence making request.serial_number = request.bios_uuid");
                request.serial_number = request.bios_uuid;
            }
            request.product_sku = DeviceInformation.GetSKU();
            // Setting the private field is what puts TPEnrollStatus into the DPIN JSON.
            request.TPEnrollStatus = DeviceInformation.GetTPEnrollState();
            // The EntitlementFlags constructor reads the registry and the consent state at this
            // moment.
            request.entitlementFlags = new EntitlementFlags();
            request.permission = new ProcessingPermissions();
            // Without braces, only the log call below depends on the QA registry toggle, and the
            // request is returned either way.
            if (DeviceInformation.IsQALoggingToggleON())
            LOG.Debug("Discovery request : " + request.ToJson());
            return request;
        }

        public string ToJson()
        {
            // Writes compact JSON. Null members are omitted under their JsonProperty settings, and
            // entitlementFlags becomes a nested object.
            return JsonConvert.SerializeObject(this, Formatting.None);
        }
    }
}
