/*
 * Checks whether the current Windows identity is in the built-in Administrators role, logging any
 * exception raised by the check.
 */
using log4net;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace IXVEVO.NetworkProxy.Utils
{
    [ComVisible(true)]
    public static class ApplicationUtils
    {
        private static readonly ILog Log = LogHelper.GetLogger(typeof(ApplicationUtils));

        public static bool RunningasAdmin()
        {
            // Stays false if the check throws, so a failure reads as non-admin.
            bool isAdmin = false;
            try
            {
                // Disposing releases the identity's Windows token after the check.
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return isAdmin;
        }
    }
}
