namespace IXVEVO.SmartHealth.DeviceULR
{
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using IXVEVO.NetworkProxy;
    using IXVEVO.SmartHealthLib;
    using log4net;
    using Newtonsoft.Json;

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
                    rawservice_map_data = RawValue(body, "service_map_data");
                    result.ResponsePayload = DeviceULRResponsePayload.Deserialize(body);
                }
            }

            return result;
        }

        /// <summary>
        /// The text of the body's top-level value <paramref name="name"/> exactly as it stands in
        /// the body, or null when the body has no such value.
        /// </summary>
        private static string RawValue(string body, string name)
        {
            using (var reader = new JsonTextReader(new StringReader(body)))
            {
                // LinePosition counts the characters read on the current line.
                int Offset()
                {
                    var lineStart = 0;
                    for (var line = 1; line < reader.LineNumber; line++)
                    {
                        lineStart = body.IndexOf('\n', lineStart) + 1;
                    }
                    return lineStart + reader.LinePosition;
                }

                while (reader.Read())
                {
                    if (reader.Depth == 1 && reader.TokenType == JsonToken.PropertyName && name.Equals(reader.Value) && reader.Read())
                    {
                        var start = Offset() - 1;
                        reader.Skip();
                        return body.Substring(start, Offset() - start);
                    }
                }
            }

            return null;
        }
    }
}
