using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace IXVEVO.NetworkProxy.Http.Headers
{
    /// <summary>
    /// One request header and its values, sent with every request of an AbsNetworkClientProxy.
    /// </summary>
    [ComVisible(true)]
    public class RequestHeaderType
    {
        public HttpRequestHeader Name { get; set; }

        public IEnumerable<string> Values { get; set; }
    }
}
