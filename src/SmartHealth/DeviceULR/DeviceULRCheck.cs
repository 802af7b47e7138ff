namespace IXVEVO.SmartHealth.DeviceULR
{
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using IXVEVO.NetworkProxy;
    using IXVEVO.SmartHealthLib;
    using log4net;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Asks the discovery service, through HPNetworkProxy, which services this device is entitled to.
    /// </summary>
    public class DeviceULRCheck : AbsNetworkClientProxy
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DeviceULRCheck));

        /// <summary>
        /// The service_map_data text of the last 200 answer, which the service map signature covers.
        /// </summary>
        public static string rawservice_map_data;

        private readonly string _endpoint;
        private CancellationToken _cancellationToken;

        public DeviceULRCheck(string endpoint) : base(null)
        {
            _endpoint = endpoint;
        }

        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Posts the device's DPIN request. The result holds the status code, 0 when no answer came,
        /// and on 200 the payload.
        /// </summary>
        public async Task<DeviceURLResponseResult> DoDeviceDiscovery()
        {
            var result = new DeviceURLResponseResult();
            var request = DeviceULRRequest.CreateDPINRequest(DeviceInformation.GetDPin(), DeviceInformation.GetDeviceId());
            _cancellationToken.ThrowIfCancellationRequested();

            LOG.Info($"Querying discovery service at {_endpoint}.");
            using (var content = new StringContent(request.ToJson(), Encoding.UTF8, "application/json"))
            using (var response = await ExecuteHttpRequestAsync(_endpoint, HttpMethod.Post, content))
            {
                if (response == null)
                {
                    return result;
                }

                result.ResponseCode = (int)response.StatusCode;
                LOG.Info($"Discovery service answered {result.ResponseCode}.");
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    rawservice_map_data = JObject.Parse(body)["service_map_data"]?.ToString(Formatting.None);
                    result.ResponsePayload = DeviceULRResponsePayload.Deserialize(body);
                }
            }

            return result;
        }
    }
}
