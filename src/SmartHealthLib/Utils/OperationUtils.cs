/*
 * DisableOperations stores the OperationStatus name as a string value under the SmartHealth policy
 * key, and EnableOperations deletes that value; both log registry failures and swallow them rather
 * than throwing.
 */
using System;
using log4net;
using Microsoft.Win32;

namespace IXVEVO.SmartHealthLib.Utils
{
    /// <summary>
    /// Records in the SmartHealth key why operations are paused; no value means they run.
    /// </summary>
    public static class OperationUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(OperationUtils));

        public const string OperationStatusValueName = "OperationStatus";

        public enum OperationStatus
        {
            IMAGING_OR_OOBE_IN_PROGRESS,
            QUIET_PERIOD
        }

        public static void DisableOperations(OperationStatus status)
        {
            try
            {
                // Registry.SetValue takes the full HKEY_LOCAL_MACHINE name and creates the key
                // when it is missing; a new status replaces the old one, so only the latest reason
                // is kept.
                Registry.SetValue(Constants.SHPoliciesRegistryPath, OperationStatusValueName, status.ToString());
                LOG.Info("Operations disabled: " + status);
            }
            catch (Exception ex)
            {
                LOG.Error("Could not record operation status: " + ex.Message);
            }
        }

        public static void EnableOperations()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(DeviceInformation.SH_REGISTRY_PATH, true))
                {
                    // The key is opened writable; when it is missing there is nothing to remove,
                    // and false makes DeleteValue skip an absent value instead of throwing.
                    key?.DeleteValue(OperationStatusValueName, false);
                }
                LOG.Info("Operations enabled.");
            }
            catch (Exception ex)
            {
                LOG.Error("Could not record operation status: " + ex.Message);
            }
        }
    }
}
