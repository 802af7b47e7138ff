using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using IXVEVO.NetworkProxy.Http;
using Microsoft.Win32;

namespace IXVEVO.NetworkProxy.Helper
{
    /// <summary>
    /// Finds the proxies of one ProxiesType for a request to the endpoint.
    /// </summary>
    [ComVisible(true)]
    public abstract class AbsProxiesEnableHelper
    {
        /// <summary>
        /// The key of the proxy set by group policy.
        /// </summary>
        internal const string GpoProxyRegistryPath = @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// The key of the user's Internet Explorer proxy settings.
        /// </summary>
        internal const string UserIEProxyRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// The key of the DaaS agent (DAAS_REGISTRY_PATH\DAAS_APPLICATION_NAME).
        /// </summary>
        internal const string DaasProxyRegistryPath = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager";

        protected AbsProxiesEnableHelper(string endpointUrl, ProxiesType proxiesType)
        {
            EndpointUrl = endpointUrl;
            ProxiesType = proxiesType;
        }

        public ProxiesType ProxiesType { get; }

        protected string EndpointUrl { get; }

        public abstract IEnumerable<string> GetProxies();

        /// <summary>
        /// Reads ProxyEnable and ProxyServer under the key. ProxyServer holds "host:port" or a
        /// list such as "http=host:port;https=host:port"; each entry becomes an http URL. A missing
        /// key, a ProxyEnable of 0 or an empty ProxyServer gives no proxy.
        /// </summary>
        protected static List<string> ReadProxies(RegistryKey hive, string keyPath)
        {
            using (var key = hive.OpenSubKey(keyPath))
            {
                var proxyServer = key?.GetValue("ProxyServer") as string;
                if (key == null || Convert.ToInt32(key.GetValue("ProxyEnable", 0)) == 0 || string.IsNullOrWhiteSpace(proxyServer))
                {
                    return new List<string>();
                }

                return proxyServer.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(entry => entry.Substring(entry.IndexOf('=') + 1).Trim())
                    .Select(entry => entry.Contains("://") ? entry : "http://" + entry)
                    .Distinct()
                    .ToList();
            }
        }
    }

    [ComVisible(true)]
    public class GpoEnabledProxyHelper : AbsProxiesEnableHelper
    {
        public GpoEnabledProxyHelper(string endpointUrl) : base(endpointUrl, ProxiesType.GPOEnabled)
        {
        }

        public override IEnumerable<string> GetProxies() => ReadProxies(Registry.LocalMachine, GpoProxyRegistryPath);
    }

    [ComVisible(true)]
    public class UserIEEnabledProxyHelper : AbsProxiesEnableHelper
    {
        public UserIEEnabledProxyHelper(string endpointUrl) : base(endpointUrl, ProxiesType.UserIEEnabled)
        {
        }

        public override IEnumerable<string> GetProxies() => ReadProxies(Registry.CurrentUser, UserIEProxyRegistryPath);
    }

    [ComVisible(true)]
    public class DaasEnabledProxyHelper : AbsProxiesEnableHelper
    {
        public DaasEnabledProxyHelper(string endpointUrl) : base(endpointUrl, ProxiesType.DaasEnabled)
        {
        }

        public override IEnumerable<string> GetProxies() => ReadProxies(Registry.LocalMachine, DaasProxyRegistryPath);
    }

    /// <summary>
    /// The GPO, user IE and DaaS proxies together, in that order.
    /// </summary>
    [ComVisible(true)]
    public class EnabledAllProxyHelper : AbsProxiesEnableHelper
    {
        public EnabledAllProxyHelper(string endpointUrl) : base(endpointUrl, ProxiesType.All)
        {
        }

        public override IEnumerable<string> GetProxies()
        {
            return new GpoEnabledProxyHelper(EndpointUrl).GetProxies()
                .Concat(new UserIEEnabledProxyHelper(EndpointUrl).GetProxies())
                .Concat(new DaasEnabledProxyHelper(EndpointUrl).GetProxies())
                .Distinct()
                .ToList();
        }
    }

    /// <summary>
    /// No proxy: the endpoint itself, so Direct sends once.
    /// </summary>
    [ComVisible(true)]
    public class DefaultWebClientHelper : AbsProxiesEnableHelper
    {
        public DefaultWebClientHelper(string endpointUrl) : base(endpointUrl, ProxiesType.Direct)
        {
        }

        public override IEnumerable<string> GetProxies() => new List<string> { EndpointUrl };
    }
}
