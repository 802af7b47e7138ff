namespace IXVEVO.SmartHealth.Http
{
    using System.Net;
    using System.Net.Http;

    /// <summary>
    /// class that represents HttpResponse
    /// </summary>
    public class HttpResponse
    {
        #region Public Proprietes
        /// <summary>
        /// The status code of the request
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Contains an amount of data
        /// </summary>
        public string Payload { get; set; }

        #endregion

        #region Public
        /// <summary>
        /// Creates an HttpResponse from a response message
        /// </summary>
        public static HttpResponse CreateHttpResponse(HttpResponseMessage responseMessage)
        {
            // The content is read synchronously by blocking on the async read, so callers on a
            // thread with a synchronization context may block until the body is fully read.
            HttpResponse httpResponse = new HttpResponse
            {
                Payload = responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(),
                StatusCode = responseMessage.StatusCode
            };

            // Payload holds the raw body text, with no check of the status code, so error
            // responses still carry their body here.
            return httpResponse;
        }

        #endregion
    }
}
