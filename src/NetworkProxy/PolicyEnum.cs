using System.Runtime.InteropServices;

namespace IXVEVO.NetworkProxy
{
    /// <summary>
    /// Where a proxy list came from; see ProxyInformation.MethodType.
    /// </summary>
    [ComVisible(true)]
    public enum PolicyEnum
    {
        GPO,
        UserIE,
        Daas,
        Direct
    }
}
