using System.Runtime.InteropServices;

namespace IXVEVO.NetworkProxy.Utils
{
    /// <summary>
    /// The user logged on to the console session, through the Windows Terminal Services API.
    /// </summary>
    [ComVisible(true)]
    public static class CurrentUserUtils
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true, EntryPoint = "WTSQueryUserToken")]
        private static extern bool QueryUserToken(uint sessionId, out SafeTokenHandle token);

        /// <summary>
        /// 0xFFFFFFFF when no session is attached to the console.
        /// </summary>
        public static uint GetActiveSessionId()
        {
            return WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// Needs the SE_TCB privilege, which a service running as SYSTEM has.
        /// </summary>
        public static bool WTSQueryUserToken(uint sessionId, out SafeTokenHandle token)
        {
            return QueryUserToken(sessionId, out token);
        }
    }
}
