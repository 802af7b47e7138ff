/*
 * Wraps a Windows access token handle that the runtime releases through CloseHandle when the
 * wrapper is disposed or finalized.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IXVEVO.NetworkProxy.Utils
{
    /// <summary>
    /// A Windows access token, closed with CloseHandle.
    /// </summary>
    public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// P/Invoke marshalling creates instances through this constructor; true makes the wrapper
        /// own the handle.
        /// </summary>
        private SafeTokenHandle() : base(true)
        {
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
