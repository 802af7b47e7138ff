using System;
using System.Linq;
using System.Net;
using System.Security.Principal;
using IXVEVO.NetworkProxy.Http;
using IXVEVO.NetworkProxy.Utils;

namespace IXVEVO.NetworkProxy.Helper
{
    /// <summary>
    /// Sets the proxy the next send uses and the identity it runs under. Dispose puts both back.
    /// The proxy goes to WebRequest.DefaultWebProxy, which HttpClientHandler uses on .NET
    /// Framework, and to the http_proxy and https_proxy variables, which are what Mono's
    /// HttpClientHandler reads instead.
    /// </summary>
    public sealed class WebProxyRequestHelper : IDisposable
    {
        private readonly IWebAuthProxy _webAuthProxy;
        private readonly string _proxyUrl;
        private readonly bool _useDefaultCredentials;
        private readonly IWebProxy _previousProxy;
        private static readonly string[] ProxyVariables = { "http_proxy", "https_proxy" };
        private readonly string[] _previousProxyVariables;
        private SafeTokenHandle _userToken;
        private WindowsImpersonationContext _impersonationContext;

        /// <param name="useDefaultCredentials">authenticate to the proxy as the impersonated identity</param>
        public WebProxyRequestHelper(IWebAuthProxy webAuthProxy, string proxyUrl, bool useDefaultCredentials = false)
        {
            _webAuthProxy = webAuthProxy;
            _proxyUrl = proxyUrl;
            _useDefaultCredentials = useDefaultCredentials;
            _previousProxy = WebRequest.DefaultWebProxy;
            _previousProxyVariables = ProxyVariables.Select(Environment.GetEnvironmentVariable).ToArray();
        }

        public void WithoutComputerImpersonation()
        {
            SetProxy();
        }

        /// <summary>
        /// Impersonates the user of the active console session; throws when there is none.
        /// </summary>
        public void WithUserImpersonation()
        {
            if (!_webAuthProxy.GetWtsQueryToken(out var activeSessionId, out _userToken))
            {
                throw new InvalidOperationException($"No user token for session '{activeSessionId}'.");
            }

            _impersonationContext = WindowsIdentity.Impersonate(_userToken.DangerousGetHandle());
            SetProxy();
        }

        /// <summary>
        /// Impersonates this process's own identity, the computer account for a service.
        /// </summary>
        public void WithComputerImpersonation()
        {
            _impersonationContext = _webAuthProxy.CurrentWindowsIdentity.Impersonate();
            SetProxy();
        }

        private void SetProxy()
        {
            WebRequest.DefaultWebProxy = new WebProxy(_proxyUrl) { UseDefaultCredentials = _useDefaultCredentials };
            SetProxyVariables(ProxyVariables.Select(name => _proxyUrl).ToArray());
        }

        private static void SetProxyVariables(string[] values)
        {
            for (var index = 0; index < ProxyVariables.Length; index++)
            {
                Environment.SetEnvironmentVariable(ProxyVariables[index], values[index]);
            }
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _previousProxy;
            SetProxyVariables(_previousProxyVariables);
            _impersonationContext?.Undo();
            _impersonationContext = null;
            _userToken?.Dispose();
            _userToken = null;
        }
    }
}
