/*
 * Reports whether the machine has a network connection by calling InternetGetConnectedState from
 * wininet.dll on every read of Connected, discarding the state flags it writes out.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.NetworkProxy
{
    [ComVisible(true)]
    public static class NetWorkIdentifierUtils
    {
        #region fields

        /// <summary>
        /// Loaded only from the system directory.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool InternetGetConnectedState(out ConnectionStates lpdwFlags, int dwReserved);

        public static bool Connected
        {
            get
            {
                ConnectionStates lpdwFlags;
                return InternetGetConnectedState(out lpdwFlags, 0);
            }
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Bit flags for the state the call writes out; Connected never reads them.
        /// </summary>
        [Flags]
        private enum ConnectionStates
        {
            Modem = 0x1,
            LAN = 0x2,
            Proxy = 0x4,
            RasInstalled = 0x10,
            Offline = 0x20,
            Configured = 0x40
        }

        #endregion
    }
}
