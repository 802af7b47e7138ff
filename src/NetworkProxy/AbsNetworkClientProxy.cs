/*
 * Sends an HTTP request through a list of proxy kinds, retrying with growing delays and stopping
 * at the first 200 response. ExecuteHttpRequest and its async twin sort the proxy kinds. For each
 * kind they look up proxy addresses and send through up to three impersonation steps, or go
 * straight to the endpoint for Direct. Each send builds a new HttpClient with the headers fixed at
 * construction and fresh copies of the request and body, so one request can go out many times.
 * Failures while sending are logged and become a null response. ProxiesEndpoint and the cached
 * delay table persist across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IXVEVO.NetworkProxy.Helper;
using IXVEVO.NetworkProxy.Http;
using IXVEVO.NetworkProxy.Http.Headers;
using IXVEVO.NetworkProxy.Utils;
using log4net;

namespace IXVEVO.NetworkProxy
{
    /// <summary>
    /// Abstract base: subclasses call the protected internal Execute methods. The class implements
    /// IWebAuthProxy explicitly and passes itself to each WebProxyRequestHelper it creates.
    /// </summary>
    [ComVisible(true)]
    public abstract class AbsNetworkClientProxy : IWebAuthProxy
    {
        /// <summary>
        /// Turns the requested headers into the name-to-values map that is applied to every
        /// HttpClient. A null list yields only a JSON Content-Type, a null entry is skipped, and an
        /// entry with null Values throws ArgumentNullException, so a bad header list fails here
        /// rather than at send time.
        /// </summary>
        protected internal AbsNetworkClientProxy(IEnumerable<RequestHeaderType> requestedHeaders)
        {
            _headerKeyValue = GetHttpRequestHeader(requestedHeaders);
        }


        #region MutableProperties

        /// <summary>
        /// http request timeout for each proxies instance, default 10 seconds
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);


        /// <summary>
        /// minimum exponential delay time, default one minute
        /// </summary>


        public TimeSpan MinExponentialDelay { get; set; } = TimeSpan.FromMinutes(1);


        /// <summary>
        /// maximum exponential delay time, default three minutes
        /// </summary>
        public TimeSpan MaxExponentialDelay { get; set; } = TimeSpan.FromMinutes(3);


        /// <summary>
        /// Retires count for http request handling , Default 1
        /// </summary>
        public uint RequestRetires { get; set; } = 1;


        #endregion

        /// <summary>
        /// Proxy kinds to try, in the order that SortProxiesOnPriority makes of them; null falls
        /// back to All then Direct. It is read once at the start of each Execute call.
        /// </summary>
        public IEnumerable<ProxiesType> ProxiesOrder { get; set; }

        /// <summary>
        /// Gates the user-impersonation step of each proxy send; when false, that step returns null
        /// without sending.
        /// </summary>
        public bool UserAuthProxiesEnabled { get; set; }

        /// <summary>
        /// Gates the final computer-impersonation step of each proxy send; when false, that step
        /// returns null without sending.
        /// </summary>
        public bool ComputerAuthProxiesEnabled { get; set; }

        /// <summary>
        /// When non-empty, this list serves as the proxy addresses for every proxy kind instead of
        /// asking a helper. Each lookup writes its result back here. After the first non-empty
        /// lookup, the same addresses serve all later kinds and calls until this is set to null or
        /// empty.
        /// </summary>
        public IEnumerable<string> ProxiesEndpoint { get; set; }


        #region InternalSupportMethods
        /// <summary>
        /// calculate exponential time duration for http retry attempts.
        /// </summary>
        /// <param name="failedAttempts">count of failed attempt</param>
        /// <returns>exponential duration time in milliseconds</returns>
        protected internal virtual int GetExponentialDuration(int failedAttempts)
        {
            // The table is built on first use from RequestRetires and the delay settings at that
            // moment, then reused; later changes to those properties are not picked up. An index
            // past the table's end gives 0.
            _exponentialDelayDataSet = _exponentialDelayDataSet ?? ExponentialDelayDataSet();
            // Delays are doubles in milliseconds, rounded by Convert.ToInt32. Index 0 is always 0,
            // so the first pass through the proxy kinds runs without waiting.
            return Convert.ToInt32(_exponentialDelayDataSet.ElementAtOrDefault(failedAttempts));
        }

        /// <summary>
        /// Tries every sorted proxy kind for up to RequestRetires passes and returns the first 200
        /// response. Retrying ends after a pass unless the last kind tried left httpResponse null,
        /// so a non-200 response from the final kind is returned without another pass. Example with
        /// RequestRetires 2 and order All, Direct: pass 0 tries All, then Direct, with no delay. If
        /// Direct gave null, pass 1 waits the index 1 delay (the minimum) before All and again
        /// before Direct.
        /// </summary>
        protected internal HttpResponseMessage ExecuteHttpRequest(string endpointUrl, HttpMethod requestType, HttpContent requestContent)
        {
            HttpResponseMessage httpResponse = null;
            // Sorted once per call; the same order serves every pass.
            var proxiesOrder = SortProxiesOnPriority();

            // Check if Internet connection available
            if (NetWorkIdentifierUtils.Connected)
            {
                // Starts at -1 so that the pre-increment in the condition makes the first pass
                // attempt 0; RequestRetires 0 means no pass and a null result.
                var retiresAttempt = -1;
                while (httpResponse == null && RequestRetires > ++retiresAttempt)
                {
                    foreach (var proxyType in proxiesOrder)
                    {
                        // Logged once per proxy kind, so a pass over two kinds logs the same
                        // attempt number twice.
                        Log.Info($"Retry attempt '{retiresAttempt + 1}'");
                        // Blocks the calling thread for this attempt's delay before each proxy
                        // kind, not once per pass.
                        Task.Delay(GetExponentialDuration(retiresAttempt)).Wait();
                        // Overwrites the previous kind's response, so the while condition only
                        // sees the outcome of the last kind.
                        httpResponse = ExecuteHttpRequest(proxyType, endpointUrl, requestType, requestContent);
                        if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
                        {
                            return httpResponse;
                        }
                    }
                }
            }
            else
            {
                // Checked once up front. Each send checks the connection again, and a failure
                // there is logged instead of thrown.
                throw new InternetNotAvailableException($"Network not Available, unable to request endpoint '{endpointUrl}'");
            }

            // Null when no kind produced a response; otherwise the last non-200 response.
            return httpResponse;
        }

        /// <summary>
        /// Same flow as ExecuteHttpRequest, but it waits with await instead of blocking a thread.
        /// </summary>
        protected internal async Task<HttpResponseMessage> ExecuteHttpRequestAsync(string endpointUrl, HttpMethod requestType, HttpContent requestContent)
        {
            HttpResponseMessage httpResponse = null;
            var proxiesOrder = SortProxiesOnPriority();

            // Check if Internet connection available
            if (NetWorkIdentifierUtils.Connected)
            {
                var retiresAttempt = -1;
                while (httpResponse == null && RequestRetires > ++retiresAttempt)
                {
                    foreach (var proxyType in proxiesOrder)
                    {
                        Log.Info($"Retry attempt '{retiresAttempt + 1}'");
                        // Awaited, so no thread is held during the delay.
                        await Task.Delay(GetExponentialDuration(retiresAttempt));
                        httpResponse = await ExecuteHttpRequestAsync(proxyType, endpointUrl, requestType, requestContent);
                        if (httpResponse?.StatusCode == HttpStatusCode.OK)
                        {
                            return httpResponse;
                        }
                    }
                }
            }
            else
            {
                throw new InternetNotAvailableException($"Network not Available, unable to request endpoint '{endpointUrl}'");
            }

            return httpResponse;
        }

        /// <summary>
        /// Sends through each address that the lookup gives for one proxy kind. It returns the
        /// first 200 response, otherwise the last response, or null when there were no usable
        /// addresses. Any exception here, including one from the lookup, is logged and stops the
        /// loop over the remaining addresses.
        /// </summary>
        private HttpResponseMessage ExecuteHttpRequest(ProxiesType proxyType, string endpointUrl, HttpMethod requestType, HttpContent requestContent)
        {
            HttpResponseMessage httpResponse = null;
            Log.Info($"Execute '{proxyType}'");

            try
            {
                ProxiesEndpoint = GetProxiesInstance(proxyType, endpointUrl);
                foreach (var proxyEndpointUrl in ProxiesEndpoint ?? Enumerable.Empty<string>())
                {
                    // Null or empty entries are skipped silently.
                    if (!string.IsNullOrEmpty(proxyEndpointUrl))
                    {
                        Log.Info($"Accessing '{proxyEndpointUrl}' url.");
                        // A new message for each address, always aimed at endpointUrl. It is
                        // disposed after the send, while the send itself uses a clone made in
                        // ProcessHttpRequest.
                        using (var requestMessage = new HttpRequestMessage(requestType, endpointUrl))
                        {
                            // For Direct the address entry is only logged: each non-empty entry
                            // causes one send straight to endpointUrl with no impersonation
                            // helper.
                            if (proxyType == ProxiesType.Direct)
                            {
                                httpResponse = SendDataViaDirectHttp(requestContent, requestMessage, endpointUrl);
                            }
                            else
                            {
                                // For other kinds, the proxy entry, not endpointUrl, is passed on
                                // as the address that the helpers and the HttpClient receive.
                                httpResponse = SendDataViaProxies(requestContent, requestMessage, proxyEndpointUrl);
                            }

                            // A null status logs as empty, marking a step that sent nothing or
                            // failed.
                            Log.Info($"'{proxyEndpointUrl}' :: '{httpResponse?.StatusCode}'");
                            if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
                            {
                                return httpResponse;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }

            return httpResponse;
        }

        /// <summary>
        /// Async twin of the per-kind send above, with the same lookup, skipping and early return.
        /// </summary>
        private async Task<HttpResponseMessage> ExecuteHttpRequestAsync(ProxiesType proxyType, string endpointUrl, HttpMethod requestType, HttpContent requestContent)
        {
            HttpResponseMessage httpResponse = null;
            Log.Info($"Execute '{proxyType}'");

            try
            {
                ProxiesEndpoint = GetProxiesInstance(proxyType, endpointUrl);
                foreach (var proxyEndpointUrl in ProxiesEndpoint ?? Enumerable.Empty<string>())
                {
                    if (!string.IsNullOrEmpty(proxyEndpointUrl))
                    {
                        Log.Info($"Accessing '{proxyEndpointUrl}' url.");
                        using (var requestMessage = new HttpRequestMessage(requestType, endpointUrl))
                        {
                            if (proxyType == ProxiesType.Direct)
                            {
                                httpResponse = await SendDataViaDirectHttpAsync(requestContent, requestMessage, endpointUrl);
                            }
                            else
                            {
                                httpResponse = await SendDataViaProxiesAsync(requestContent, requestMessage, proxyEndpointUrl);
                            }

                            Log.Info($"'{proxyEndpointUrl}' :: '{httpResponse?.StatusCode}'");
                            if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
                            {
                                return httpResponse;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }

            return httpResponse;
        }

        /// <summary>
        /// Returns the proxy addresses for a kind. If ProxiesEndpoint has entries it is returned as
        /// is; otherwise a kind-specific helper built for endpointUrl supplies them. Direct and any
        /// unlisted kind use DefaultWebClientHelper.
        /// </summary>
        private IEnumerable<string> GetProxiesInstance(ProxiesType proxyType, string endpointUrl)
        {
            if (ProxiesEndpoint != null && ProxiesEndpoint.Count() > 0)
            {
                Log.Info("Proxies endpoint requested " + string.Join(",", ProxiesEndpoint));
                return ProxiesEndpoint;
            }
            AbsProxiesEnableHelper absProxiesEnableHelper;


            switch (proxyType)
            {
                case ProxiesType.GPOEnabled:
                    absProxiesEnableHelper = new GpoEnabledProxyHelper(endpointUrl);
                    break;
                case ProxiesType.UserIEEnabled:
                    absProxiesEnableHelper = new UserIEEnabledProxyHelper(endpointUrl);
                    break;
                case ProxiesType.DaasEnabled:
                    absProxiesEnableHelper = new DaasEnabledProxyHelper(endpointUrl);
                    break;
                case ProxiesType.All:
                    absProxiesEnableHelper = new EnabledAllProxyHelper(endpointUrl);
                    break;
                case ProxiesType.Direct:
                default:
                    absProxiesEnableHelper = new DefaultWebClientHelper(endpointUrl);
                    break;
            }

            // A null list from GetProxies becomes empty, so the callers' loops find no addresses.
            var proxies = absProxiesEnableHelper?.GetProxies() ?? new List<string>();
            Log.Info($"{absProxiesEnableHelper.ProxiesType}, contains proxies {string.Join(",", proxies)}");
            return proxies;
        }

        /// <summary>
        /// Copies ProxiesOrder, or the default All, Direct, drops duplicates and makes Direct the
        /// last kind, appending it if it is missing. Example: Direct, GPOEnabled, UserIEEnabled
        /// becomes UserIEEnabled, GPOEnabled, Direct, because Direct swaps places with the last
        /// entry. An empty list becomes just Direct.
        /// </summary>
        private List<ProxiesType> SortProxiesOnPriority()
        {
            var proxiesOrder = ProxiesOrder?.ToList() ?? _defaultProxiesTypes.ToList();
            // Duplicates are removed first, so each kind is tried once per pass and Direct appears
            // at most once for the swap below.
            proxiesOrder = proxiesOrder.Distinct().ToList();

            for (var index = 0; index < proxiesOrder.Count; index++)
            {
                var proxiesType = proxiesOrder[index];
                // All anywhere rebuilds the list, so the entries around it are discarded.
                if (proxiesOrder.Contains(ProxiesType.All)) // Rest of proxies
                {
                    proxiesOrder = new List<ProxiesType> { ProxiesType.All, ProxiesType.Direct };
                    break;
                }

                if (proxiesType == ProxiesType.Direct) //put at last
                {
                    // Swaps with the last entry instead of shifting, so the kind that was last
                    // moves into Direct's old slot.
                    proxiesOrder[index] = proxiesOrder[proxiesOrder.Count - 1];
                    proxiesOrder[proxiesOrder.Count - 1] = ProxiesType.Direct;
                }
            }

            // Makes Direct the final fallback even when the list never named it.
            if (!proxiesOrder.Contains(ProxiesType.Direct))
            {
                proxiesOrder.Add(ProxiesType.Direct);
            }

            return proxiesOrder;
        }

        /// <summary>
        /// get http request header for client proxy interface
        /// </summary>
        /// <param name="requestedHeaders"></param>
        /// <returns>http request header contain Key as query field and Value as a respective query field</returns>
        /// <exception cref="ArgumentNullException"></exception>
        private Dictionary<string, IEnumerable<string>> GetHttpRequestHeader(IEnumerable<RequestHeaderType> requestedHeaders)
        {
            var queryKeyValue = new Dictionary<string, IEnumerable<string>>();

            if (requestedHeaders == null)
            {
                // With a null list, a JSON Content-Type is the only header sent.
                var contentType = new RequestHeaderType { Name = HttpRequestHeader.ContentType, Values = new[] { "application/json" } };

                requestedHeaders = new[] { contentType };
            }

            foreach (var requestHeader in requestedHeaders)
            {
                if (requestHeader == null)
                {
                    continue;
                }

                if (requestHeader.Values != null)
                {
                    // The key is the header's name, the enum member's words joined by hyphens, such
                    // as Content-Type. A repeated Name throws ArgumentException.
                    queryKeyValue.Add(Regex.Replace(requestHeader.Name.ToString(), "\\B[A-Z]", "-$0"), requestHeader.Values);
                }
                else
                {
                    // Only null Values is rejected; an empty array is stored as it is.
                    throw new ArgumentNullException($"{requestHeader.Name} value cannot be Null.");
                }
            }

            return queryKeyValue;
        }

        /// <summary>
        /// configure Request http headers for http client
        /// </summary>
        /// <param name="httpClient"></param>
        /// <param name="content">the body about to be sent, which takes the content-level headers</param>
        private void UpdateHeaderToClientRequest(HttpClient httpClient, HttpContent content)
        {
            // Runs on each new HttpClient, so headers never accumulate across sends.
            foreach (var httpRequestHeader in _headerKeyValue ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
            {
                try
                {
                    // Add throws InvalidOperationException for content-level names such as
                    // Content-Type, which sends those headers to the catch. Other errors, such as
                    // a malformed value, are not caught here and reach the catch of the calling
                    // send method.
                    httpClient.DefaultRequestHeaders.Add(httpRequestHeader.Key, httpRequestHeader.Value);
                }
                catch (InvalidOperationException)
                {
                    // A content-level header, such as Content-Type, replaces the body's own; a
                    // request without a body has none to carry it.
                    content?.Headers.Remove(httpRequestHeader.Key);
                    content?.Headers.Add(httpRequestHeader.Key, httpRequestHeader.Value);
                }
            }
        }

        /// <summary>
        /// deep clone the request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private HttpRequestMessage CloneHttpRequestMessage(HttpRequestMessage request)
        {
            // Builds a fresh message with the same method, URI, version, properties and headers,
            // because a sent HttpRequestMessage cannot be sent again. The Content object is shared
            // with the original, not copied.
            var clone = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Content = request.Content,
                Version = request.Version
            };

            foreach (var item in request.Properties)
            {
                clone.Properties.Add(item);
            }

            foreach (var item in request.Headers)
            {
                // TryAddWithoutValidation copies values as they are, without the checks and
                // exceptions of Add.
                clone.Headers.TryAddWithoutValidation(item.Key, item.Value);
            }

            return clone;
        }

        /// <summary>
        /// Deep clone the content
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private HttpContent CloneHttpContent(HttpContent content)
        {
            // Buffers the whole body in memory, blocking until the copy ends, and wraps it in a
            // new StreamContent with the same headers. A null body stays null.
            if (content == null) return null;

            var ms = new System.IO.MemoryStream();
            content.CopyToAsync(ms).Wait();
            // Rewound so the new content streams from the first byte.
            ms.Position = 0;

            var clone = new StreamContent(ms);
            foreach (var item in content.Headers)
            {
                clone.Headers.Add(item.Key, item.Value);
            }

            return clone;
        }

        /// <summary>
        /// builds the delay table for retry attempts, growing from the minimum towards the maximum delay
        /// </summary>
        private IEnumerable<double> ExponentialDelayDataSet()
        {
            // The length is RequestRetires, one delay per pass, and index 0 is never written, so
            // it stays 0. Index 1 takes the minimum, the last index takes the maximum, and each
            // middle index lies halfway between its predecessor and the maximum. Example with 4
            // retries, 1 and 3 minutes: 0, 60000, 120000, 180000 ms; with 2 retries: 0, 60000.
            var dataArray = new double[RequestRetires];
            for (var index = 1; index < dataArray.Length; index++)
            {
                double delay;
                if (index == 1)
                {
                    delay = MinExponentialDelay.TotalMilliseconds;
                }
                else if (index == dataArray.Length - 1)
                {
                    delay = MaxExponentialDelay.TotalMilliseconds;
                }
                else
                {
                    delay = (dataArray[index - 1] + MaxExponentialDelay.TotalMilliseconds) / 2;
                }

                // Math.Max keeps the table non-decreasing. If the minimum exceeds the maximum, for
                // example 5 and 3 minutes with 3 retries, the table is 0, 300000, 300000.
                dataArray[index] = Math.Max(dataArray[index - 1], delay);
            }

            return dataArray;
        }


        #endregion


        #region ProxyMethods
        /// <summary>
        /// check http response StatusCode formula for http retry
        /// </summary>
        /// <param name="requestContent"></param>
        /// <param name="requestMessage"></param>
        /// <param name="endpointUrl"></param>
        /// <returns></returns>
        private HttpResponseMessage SendDataViaProxies(HttpContent requestContent, HttpRequestMessage requestMessage, string endpointUrl)
        {
            // Tries one proxy address in three steps, stopping at the first 200 response: without
            // computer impersonation, then with user impersonation, then with computer
            // impersonation. The result is whatever the last step returns. That is null when
            // ComputerAuthProxiesEnabled is false, so earlier non-200 responses are dropped and
            // the retry loop sees no response.
            var httpResponse = SendDataViaWithoutComputerAuthProxy(requestContent, requestMessage, endpointUrl);

            if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
            {
                return httpResponse;
            }

            httpResponse = SendDataViaUserAuthProxy(requestContent, requestMessage, endpointUrl);
            if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
            {
                return httpResponse;
            }

            // put things back in impersonation
            httpResponse = SendDataViaComputerAuthProxy(requestContent, requestMessage, endpointUrl);

            return httpResponse;
        }

        /// <summary>
        /// Async twin of SendDataViaProxies, with the same three steps and rules.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataViaProxiesAsync(HttpContent requestContent, HttpRequestMessage requestMessage, string endpointUrl)
        {
            //start with no impersonation
            var httpResponse = await SendDataViaWithoutComputerAuthProxyAsync(requestContent, requestMessage, endpointUrl);

            if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
            {
                return httpResponse;
            }

            httpResponse = await SendDataViaUserAuthProxyAsync(requestContent, requestMessage, endpointUrl);
            if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
            {
                return httpResponse;
            }

            // put things back in impersonation
            httpResponse = await SendDataViaComputerAuthProxyAsync(requestContent, requestMessage, endpointUrl);

            return httpResponse;
        }


        /// <summary>
        /// User-impersonation step: it sends only when UserAuthProxiesEnabled is true. The send
        /// runs inside a WebProxyRequestHelper built from this object, the proxy address and true,
        /// after WithUserImpersonation. Exceptions are logged by message only and give null.
        /// </summary>
        private HttpResponseMessage SendDataViaUserAuthProxy(HttpContent requestContent, HttpRequestMessage requestMessage, string endpointUrl)
        {
            HttpResponseMessage httpResponse = null;
            try
            {
                Log.Info($"Use Auth-Proxy enabled status :: {UserAuthProxiesEnabled}");
                if (UserAuthProxiesEnabled)
                {
                    using (var requestHelper = new WebProxyRequestHelper(this, endpointUrl, true))
                    {
                        requestHelper.WithUserImpersonation();

                        httpResponse = ProcessHttpRequest(requestMessage, requestContent, endpointUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using User Auth-Proxy");
                Log.Error(ex.Message);
            }

            return httpResponse;
        }

        /// <summary>
        /// The await runs inside the helper's using block, so the helper is disposed only after the
        /// send completes.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataViaUserAuthProxyAsync(HttpContent requestContent, HttpRequestMessage requestMessage, string endpointUrl)
        {
            HttpResponseMessage httpResponse = null;
            try
            {
                Log.Info($"Use Auth-Proxy enabled status :: {UserAuthProxiesEnabled}");
                if (UserAuthProxiesEnabled)
                {
                    using (var requestHelper = new WebProxyRequestHelper(this, endpointUrl, true))
                    {
                        requestHelper.WithUserImpersonation();

                        httpResponse = await ProcessHttpRequestAsync(requestMessage, requestContent, endpointUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using User Auth-Proxy");
                Log.Error(ex.Message);
            }

            return httpResponse;
        }

        /// <summary>
        /// Computer-impersonation step: same shape as the user step, gated by
        /// ComputerAuthProxiesEnabled and using WithComputerImpersonation. Errors are logged with
        /// the full exception.
        /// </summary>
        private HttpResponseMessage SendDataViaComputerAuthProxy(
            HttpContent requestContent,
            HttpRequestMessage requestMessage, string endpointUrl)
        {
            HttpResponseMessage httpResponse = null;
            try
            {
                if (ComputerAuthProxiesEnabled)
                {
                    using (var requestHelper = new WebProxyRequestHelper(this, endpointUrl, true))
                    {
                        requestHelper.WithComputerImpersonation();

                        httpResponse = ProcessHttpRequest(requestMessage, requestContent, endpointUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using Computer Auth-Proxy");
                Log.Error(ex);
            }

            return httpResponse;
        }

        private async Task<HttpResponseMessage> SendDataViaComputerAuthProxyAsync(
            HttpContent requestContent,
            HttpRequestMessage requestMessage, string endpointUrl)
        {
            HttpResponseMessage httpResponse = null;
            try
            {
                if (ComputerAuthProxiesEnabled)
                {
                    using (var requestHelper = new WebProxyRequestHelper(this, endpointUrl, true))
                    {
                        requestHelper.WithComputerImpersonation();

                        httpResponse = await ProcessHttpRequestAsync(requestMessage, requestContent, endpointUrl);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using Computer Auth-Proxy");
                Log.Error(ex);
            }
            return httpResponse;
        }

        /// <summary>
        /// First proxy step, always attempted. The helper is built without the third argument and
        /// set up with WithoutComputerImpersonation before the send.
        /// </summary>
        private HttpResponseMessage SendDataViaWithoutComputerAuthProxy(HttpContent requestContent, HttpRequestMessage requestMessage, string endpointUrl)
        {
            HttpResponseMessage response = null;
            try
            {
                requestMessage.Content = CloneHttpContent(requestContent);
                using (var requestHelper = new WebProxyRequestHelper(this, endpointUrl))
                {
                    requestHelper.WithoutComputerImpersonation();

                    response = ProcessHttpRequest(requestMessage, requestContent, endpointUrl);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data without using Computer Auth-Proxy");
                Log.Error(ex.Message);
            }

            return response;
        }

        private async Task<HttpResponseMessage> SendDataViaWithoutComputerAuthProxyAsync(HttpContent requestContent, HttpRequestMessage requestMessage, string endpointUrl)
        {
            HttpResponseMessage httpResponse = null;
            try
            {
                requestMessage.Content = CloneHttpContent(requestContent);
                using (var requestHelper = new WebProxyRequestHelper(this, endpointUrl))
                {
                    requestHelper.WithoutComputerImpersonation();

                    httpResponse = await ProcessHttpRequestAsync(requestMessage, requestContent, endpointUrl);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data without using Computer Auth-Proxy");
                Log.Error(ex.Message);
            }

            return httpResponse;
        }

        /// <summary>
        /// Direct send with no helper and no impersonation, straight to endpointUrl. Any exception,
        /// including a timeout or a lost network, is logged and gives null.
        /// </summary>
        private HttpResponseMessage SendDataViaDirectHttp(HttpContent requestContent, HttpRequestMessage requestMessage, string endpointUrl)
        {
            HttpResponseMessage httpResponse = null;
            try
            {
                httpResponse = ProcessHttpRequest(requestMessage, requestContent, endpointUrl);
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using Direct Http.");
                Log.Error(ex);
            }

            return httpResponse;
        }

        private async Task<HttpResponseMessage> SendDataViaDirectHttpAsync(HttpContent requestContent, HttpRequestMessage requestMessage, string endpointUrl)
        {
            HttpResponseMessage httpResponse = null;
            try
            {
                httpResponse = await ProcessHttpRequestAsync(requestMessage, requestContent, endpointUrl);
            }
            catch (Exception ex)
            {
                Log.Error("Error occured while sending data using Direct Http.");
                Log.Error(ex);
            }

            return httpResponse;
        }

        /// <summary>
        /// Performs one actual send. It rechecks the connection, gives the message a fresh copy of
        /// the body, and sends a clone through a new HttpClient that owns and disposes its handler.
        /// Non-200 statuses come back as responses, while exceptions, such as exceeding Timeout,
        /// propagate to the calling step.
        /// </summary>
        private HttpResponseMessage ProcessHttpRequest(HttpRequestMessage requestMessage, HttpContent requestContent, string endpoint)
        {
            HttpResponseMessage httpResponse;

            if (NetWorkIdentifierUtils.Connected)
            {
                // Replaces any earlier content, so each send reads from its own buffered copy.
                requestMessage.Content = CloneHttpContent(requestContent);

                using (var httpClient = new HttpClient(new HttpClientHandler(), true))
                {
                    // new Uri throws for a relative or malformed address. HttpClient applies
                    // BaseAddress only to relative request URIs, so an absolute endpointUrl in the
                    // message is sent as it is.
                    httpClient.BaseAddress = new Uri(endpoint);
                    httpClient.Timeout = Timeout;
                    // Headers are applied after the body is attached, so content-level headers can
                    // be placed on it.
                    UpdateHeaderToClientRequest(httpClient, requestMessage.Content);

                    Log.Info($"BaseAddress :: '{httpClient.BaseAddress}' url.");
                    Log.Info($"Timeout :: '{httpClient.Timeout}'.");

                    // .Result blocks the thread, and a failure arrives wrapped in
                    // AggregateException.
                    httpResponse = httpClient.SendAsync(CloneHttpRequestMessage(requestMessage)).Result;
                }
            }
            else
            {
                var networkNotConnected = "Network not Available Unable to request endpoint '" + endpoint + "'";
                Log.Error(networkNotConnected);
                // Thrown to the calling step, whose catch logs it and returns null.
                throw new InternetNotAvailableException(networkNotConnected);
            }


            return httpResponse;
        }

        /// <summary>
        /// Async form of ProcessHttpRequest, with the same checks, copies and client setup.
        /// </summary>
        private async Task<HttpResponseMessage> ProcessHttpRequestAsync(HttpRequestMessage requestMessage, HttpContent requestContent, string endpoint)
        {
            if (NetWorkIdentifierUtils.Connected)
            {
                requestMessage.Content = CloneHttpContent(requestContent);

                using (var httpClient = new HttpClient(new HttpClientHandler(), true))
                {
                    httpClient.BaseAddress = new Uri(endpoint);
                    httpClient.Timeout = Timeout;
                    UpdateHeaderToClientRequest(httpClient, requestMessage.Content);

                    Log.Info($"BaseAddress :: '{httpClient.BaseAddress}' url.");
                    Log.Info($"Timeout :: '{httpClient.Timeout}'.");

                    // By default SendAsync reads the full body before completing, so the response
                    // stays usable after the client is disposed on return.
                    var httpResponse = await httpClient.SendAsync(CloneHttpRequestMessage(requestMessage));

                    return httpResponse;
                }
            }
            else
            {
                var networkNotConnected = "Network not Available Unable to request endpoint '" + endpoint + "'";
                Log.Error(networkNotConnected);
                throw new InternetNotAvailableException(networkNotConnected);
            }
        }

        #endregion


        /// <summary>
        /// Explicit IWebAuthProxy members, visible only through the interface. This one reads the
        /// active session id and returns the bool from CurrentUserUtils.WTSQueryUserToken for that
        /// session.
        /// </summary>
        bool IWebAuthProxy.GetWtsQueryToken(out uint activeSessionId, out SafeTokenHandle safeToken)
        {
            activeSessionId = CurrentUserUtils.GetActiveSessionId();
            return CurrentUserUtils.WTSQueryUserToken(activeSessionId, out safeToken);
        }
        /// <summary>
        /// Queried again on every read, not cached.
        /// </summary>
        uint IWebAuthProxy.ActiveSessionId => CurrentUserUtils.GetActiveSessionId();
        /// <summary>
        /// WindowsIdentity.GetCurrent reports the calling thread's identity, so it reflects any
        /// impersonation active at the moment of the read.
        /// </summary>
        System.Security.Principal.WindowsIdentity IWebAuthProxy.CurrentWindowsIdentity => System.Security.Principal.WindowsIdentity.GetCurrent();

        /// <summary>
        /// The initializer is null; the static constructor then sets it to All, Direct, the order
        /// used when ProxiesOrder is null.
        /// </summary>
        private static readonly IEnumerable<ProxiesType> _defaultProxiesTypes = null;

        /// <summary>
        /// Lazily built table of retry delays; see GetExponentialDuration.
        /// </summary>
        private IEnumerable<double> _exponentialDelayDataSet;

        /// <summary>
        /// Header names mapped to values, built once in the constructor and applied again to each
        /// new HttpClient.
        /// </summary>
        private readonly Dictionary<string, IEnumerable<string>> _headerKeyValue;

        private static readonly ILog Log;
        /// <summary>
        /// Runs once, before the type is first used. The logger comes from LogHelper at that
        /// moment, so EnableLog must run before this class is first used for its messages to reach
        /// the configured repository.
        /// </summary>
        static AbsNetworkClientProxy()
        {
            Log = LogHelper.GetLogger(typeof(AbsNetworkClientProxy));
            _defaultProxiesTypes = new List<ProxiesType> { ProxiesType.All, ProxiesType.Direct };
        }
    }
}
