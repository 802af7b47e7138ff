using System.Security.Principal;
using IXVEVO.NetworkProxy.Utils;

namespace IXVEVO.NetworkProxy.Http
{
    /// <summary>
    /// The identities WebProxyRequestHelper impersonates: the active session's user and this process.
    /// </summary>
    public interface IWebAuthProxy
    {
        bool GetWtsQueryToken(out uint activeSessionId, out SafeTokenHandle safeToken);

        uint ActiveSessionId { get; }

        WindowsIdentity CurrentWindowsIdentity { get; }
    }
}
