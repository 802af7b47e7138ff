using System.Runtime.InteropServices;

namespace IXVEVO.NetworkProxy.Http
{
    /// <summary>
    /// The proxy sources an AbsNetworkClientProxy tries, in the order ProxiesOrder gives.
    /// </summary>
    [ComVisible(true)]
    public enum ProxiesType
    {
        GPOEnabled,
        UserIEEnabled,
        DaasEnabled,
        All,
        Direct
    }
}
