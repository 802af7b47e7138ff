/*
 * Gathers the local machine's hardware identity from WMI, SMBIOS, BIOS settings and the registry,
 * and derives hashed identifiers from it. The getters for serial number, UUID, manufacturer, model
 * and SKU keep their results in static fields and reuse them. GetDeviceId and GetSNRId build on
 * those getters. When the AllowTestParams registry value parses as true, GetUUID and GetSKU return
 * registry test values instead of hardware values. GetDeviceId and GetDPin hash slash-joined
 * fields with SHA-256 and keep the result, while GetSNRId recomputes it on each call. Most methods
 * log failures and return an empty, null or false result instead of throwing.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using IXVEVO.SmartHealthLib.SMBios;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.Reflection;
using log4net;
using IXVEVO.SmartHealthLib.Utils;
using Microsoft.Win32;
using System.Collections.Generic;
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealth.Bios;
using IXVEVO.SmartHealth.CustomExceptions;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("IXVEVO.SmartHealth.DeviceULR")]
[assembly: InternalsVisibleTo("IXVEVO.SmartHealth.TelemetryExchange")]

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// All members are static, so the cached values are shared by every caller in the process, and
    /// only GetDPin takes a lock around its cache.
    /// </summary>
    public class DeviceInformation
    {
        #region constants

        private static readonly ILog LOG = LogManager.GetLogger(
            MethodBase.GetCurrentMethod().DeclaringType
        );
        public const string DAAS_APPLICATION_NAME = "IXVEVO Touchpoint Manager";
        /// <summary>
        /// These paths and values are public, non-readonly statics, so reassigning one changes
        /// every later read that uses it.
        /// </summary>
        public static string DAAS_REGISTRY_PATH = @"SOFTWARE\MellaDor";
        public static string QALoggingKeyPath = @"SOFTWARE\Policies\IXVEVO\Consent";
        /// <summary>
        /// Holds the AllowTestParams, testUUID and testSKU values that GetUUID and GetSKU read.
        /// </summary>
        public static string SH_REGISTRY_PATH = @"SOFTWARE\Policies\IXVEVO\IXVEVO SmartHealth";
        /// <summary>
        /// Names the BIOS setting that CheckIfDeviceFLIPReady reads. The three value strings below
        /// are matched as substrings of that setting's value, not as whole values.
        /// </summary>
        public static string FLIP_BIOS_SETTING = "Remote Device Management Status";
        public static string SETTING_VAL_ENABLED = "Enabled";
        public static string SETTING_VAL_DISABLED = "Disabled";
        public static string SETTING_VAL_PDISABLED = "Permanently Disabled";

        #endregion

        #region Fields

        /// <summary>
        /// Cached result of GetDPin, read and written only inside the pinlock block.
        /// </summary>
        private static string dpin = string.Empty;
        /// <summary>
        /// Cache for GetDeviceId. The fields below cache the WMI getters, and an empty string means
        /// not yet fetched.
        /// </summary>
        private static string deviceId = string.Empty;
        private static object pinlock = new object();
        private static string SerialNumber = string.Empty;
        private static string DeviceUUID = string.Empty;
        private static string Manufacturer = string.Empty;
        private static string Model = string.Empty;
        private static string SKU = string.Empty;
        /// <summary>
        /// Prefix that IsBadSerialNumber rejects after trimming, so " 1234ABC" counts as bad.
        /// </summary>
        public static string BADSERIALNUM = "1234";

        /// <summary>
        /// Runs the BIOS key query on every read with no caching, and any exception gives false.
        /// </summary>
        public static bool ThresholdKeyValue { get { try { return GetThresholdBiosKeyStatus(); } catch { LOG.Debug("Error in getting threshold key"); return false; } } }

        #endregion

        #region WMI Methods
        public static string GetSerialNumber()
        {
            try
            {
                // Queries WMI only while the cache is still the empty string. A WMI failure is
                // logged and leaves the cache empty, so the next call tries again.
                if (SerialNumber == string.Empty)
                {
                    SerialNumber = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BIOS", "SerialNumber");
                }
            }
            catch (Exception ex)
            {
                LOG.Debug("GetSerialNumber exception" + ex.Message);
            }

            return SerialNumber;
        }

        public static string GetUUID()
        {
            bool isTestParamsAllowed = false;

            try
            {
                // bool.Parse accepts only True or False, ignoring case and surrounding spaces. A
                // null result or any other text throws, is logged, and leaves test mode off.
                isTestParamsAllowed = bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, SH_REGISTRY_PATH, "AllowTestParams"));
                LOG.Debug("Reading test isTestParamsAllowed : " + isTestParamsAllowed);
            }
            catch (Exception ex)
            {
                LOG.Debug("failed Reading test UUID : " + ex.Message);
            }

            if (!isTestParamsAllowed)
            {
                // Only a non-blank cached UUID skips the lookup. A null or blank one from an
                // earlier failed lookup triggers a new attempt.
                if (!string.IsNullOrWhiteSpace(DeviceUUID))
                {
                    return DeviceUUID;
                }

                try
                {
                    // WMI is tried first. A null result (from an ArgumentException in
                    // GetUuidUsingWmi) or a blank one falls back to SMBIOS, which reports its own
                    // failures as null.
                    var wmiResult = GetUuidUsingWmi();

                    if (string.IsNullOrWhiteSpace(wmiResult))
                    {
                        LOG.Debug("WMI call for UUID returned an invalid string. Retrying with SMBIOS");
                        DeviceUUID = GetUuidUsingSmbios();
                    }
                    else
                    {
                        DeviceUUID = wmiResult;
                    }
                }
                catch (UUIDException)
                {
                    LOG.Error("Could not get UUID using SMBIOS or WMI");
                }
                catch (Exception ex)
                {
                    LOG.Debug($"{ex.InnerException} exception: {ex.Message}");
                }
            }
            else
            {
                // Test mode rereads testUUID on every call and overwrites the cache with it,
                // without any WMI or SMBIOS lookup.
                DeviceUUID = RegistryUtils.ReadValue(Registry.LocalMachine, SH_REGISTRY_PATH, "testUUID");
                LOG.Debug("Reading test UUID from registry : " + DeviceUUID);
            }

            return DeviceUUID;
        }

        public static string GetUuidUsingWmi()
        {
            try
            {
                // Only ArgumentException becomes null here. Other exceptions reach GetUUID, which
                // logs them.
                return WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystemProduct", "UUID");
            }
            catch (ArgumentException)
            {
                LOG.Debug("Exception occured during WMI call. Retrying with SMBIOS");
                return null;
            }
        }

        /// <summary>
        /// Try to find the Motherboard UUID using SMBIOS.
        /// </summary>
        /// <returns>UUID or null if no data exists</returns>
        public static string GetUuidUsingSmbios()
        {
            try
            {
                // A blank SMBIOS UUID becomes a UUIDException that the catch below turns into
                // null, so callers see null for both a blank UUID and a failure.
                SMBios.SMBios sMBios = new SMBios.SMBios();
                string uuid = sMBios.System.Uuid;
                if (!string.IsNullOrWhiteSpace(uuid))
                {
                    return uuid;
                }
                else
                {
                    throw new UUIDException("SMBIOS call for UUID returned an invalid string");
                }
            }
            catch (Exception ex)
            {
                LOG.Error($"Exception{ex.InnerException}: {ex.Message}");
                return null;
            }
        }
        public static string GetManufacturer()
        {
            try
            {
                // Cached like GetSerialNumber: queried only while the field is empty, and a
                // failure leaves it empty for the next call.
                if (Manufacturer == string.Empty)
                {
                    Manufacturer = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystem", "Manufacturer");
                }
            }
            catch (Exception ex)
            {
                LOG.Debug("GetManufacturer exception" + ex.Message);
            }

            return Manufacturer;
        }

        public static string GetModel()
        {
            try
            {
                if (Model == string.Empty)
                {
                    Model = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystem", "Model");
                }
            }
            catch (Exception ex)
            {
                LOG.Debug("GetModel exception" + ex.Message);
            }

            return Model;
        }

        public static string GetSKU()
        {
            bool isTestParamsAllowed = false;
            
            try
            {
                isTestParamsAllowed = bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, SH_REGISTRY_PATH, "AllowTestParams"));
                LOG.Debug("Reading test isTestParamsAllowed : " + isTestParamsAllowed);
            }
            catch (Exception ex)
            {
                LOG.Debug("failed Reading test UUID : " + ex.Message);
            }

            if (!isTestParamsAllowed)
            {
                try
                {
                    // On the hardware path, the WMI SystemSKUNumber is cached like the other
                    // getters.
                    if (SKU == string.Empty)
                    {
                        SKU = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystem", "SystemSKUNumber");
                    }
                }
                catch (Exception ex)
                {
                    LOG.Debug("GetModel exception" + ex.Message);
                }
            }
            else
            {
                // Test mode rereads testSKU on each call and overwrites the cache. This read is
                // outside any try, so a failure in it reaches the caller.
                SKU = RegistryUtils.ReadValue(Registry.LocalMachine, SH_REGISTRY_PATH, "testSKU");
                LOG.Debug("Reading test SKU from registry :" + SKU);
            }
            return SKU;
        }

        #endregion

        public static string GetDeviceId()
        {
            // Built once from the four getters. Later calls return the stored hash even if those
            // inputs would now differ.
            if (deviceId == string.Empty)
            {
                string serialNumberString = GetSerialNumber();
                string uuidstring = GetUUID();
                string manufacturerString = GetManufacturer();
                string modelString = GetModel();
                using (SHA256 sha256 = SHA256.Create())
                {
                    // The order is manufacturer/model/uuid/serial. A null part adds nothing, but
                    // the slashes still fix each field's position.
                    string tempString = manufacturerString + "/" + modelString + "/" + uuidstring + "/" + serialNumberString;
                    byte[] bytes = Encoding.UTF8.GetBytes(tempString);
                    sha256.ComputeHash(bytes);
                    // Produces Base64url without padding. SHA-256 gives 32 bytes, which Base64
                    // writes as 44 characters ending in one '='. Replacing '+' and '/' with '-'
                    // and '_' and dropping '=' leaves 43 characters.
                    deviceId = Convert.ToBase64String(sha256.Hash).Replace('+', '-').Replace('/', '_').Replace("=", "");
                }
            }

            return deviceId;
        }

        public static string GetDPin()
        {
            // The lock makes concurrent callers wait, so while the cache is empty only one caller
            // at a time runs the WMI reads and the hash.
            lock (pinlock)
            {
                if (string.IsNullOrEmpty(dpin))
                {
                    string fullSkuString = string.Empty;

                    try
                    {
                        // A failed read becomes an empty string, which has no '#' and so leads to
                        // an empty result.
                        fullSkuString = WmiUtils.GetSingleWmiValue<string>(@"root\wmi:MS_SystemInformation", "SystemSKU");
                    }
                    catch
                    {
                        fullSkuString = string.Empty;
                    }

                    // The SKU must contain '#' after at least one character. For "ABC#123",
                    // poundIndex is 3 and the hashed prefix is "ABC".
                    int poundIndex = fullSkuString.IndexOf('#');

                    //checks: existence of pound, not first character
                    if (poundIndex != -1 && poundIndex != 0)
                    {
                        string skuString = fullSkuString.Substring(0, poundIndex);
                        // UUID and serial come straight from WMI, bypassing the cached getters and
                        // the test registry values. Exceptions here are not caught and reach the
                        // caller.
                        string uuidstring = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_ComputerSystemProduct", "UUID");
                        string serialNumberString = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_BIOS", "SerialNumber");
                        using (SHA256 sha256 = SHA256.Create())
                        {
                            string tempString = skuString + "/" + uuidstring + "/" + serialNumberString;
                            byte[] bytes = Encoding.UTF8.GetBytes(tempString);
                            sha256.ComputeHash(bytes);

                            // Unlike GetDeviceId and GetSNRId, this keeps standard Base64 with
                            // '+', '/' and the '=' padding.
                            dpin = Convert.ToBase64String(sha256.Hash);
                        }
                    }
                    else
                    {
                        // Returns an empty string without caching it, so a later call repeats the
                        // lookup.
                        return "";
                    }
                }

                return dpin;
            }
        }

        public static string GetSNRId()
        {

            try
            {
                string serialNumberString = GetSerialNumber();
                string uuidstring = GetUUID();

                // A serial that IsBadSerialNumber rejects is replaced by the UUID, so the hashed
                // text becomes uuid/uuid/sku.
                if (IsBadSerialNumber(serialNumberString))
                {
                    LOG.Debug("Serial number is invalide hence using SerialNumber = DeviceUUID;");
                    serialNumberString = uuidstring;
                }

                // GetSKU may return the test SKU from the registry.
                string skuString = GetSKU();
                using (SHA256 sha256 = SHA256.Create())
                {

                    string tempString = serialNumberString + "/" + uuidstring + "/" + skuString;
                    byte[] bytes = Encoding.UTF8.GetBytes(tempString);
                    sha256.ComputeHash(bytes);
                    // Encoded as unpadded Base64url like GetDeviceId. Any exception in this method
                    // gives null.
                    return Convert.ToBase64String(sha256.Hash).Replace('+', '-').Replace('/', '_').Replace("=", "");
                }

            }
            catch (Exception ex)
            {
                LOG.Debug("Exception in GetSNRId" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Reads DeviceEnrolled under DAAS_REGISTRY_PATH\IXVEVO Touchpoint Manager\Agent. A
        /// missing or non-boolean value gives false.
        /// </summary>
        public static bool GetTPEnrollState()
        {
            try
            {
                return bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, DAAS_REGISTRY_PATH + @"\IXVEVO Touchpoint Manager\Agent", "DeviceEnrolled"));
            }
            catch (Exception ex)
            {
                LOG.Debug("Error reading registry HwIdEnrollment: " + ex.Message);
                return false;
            }
        }

        private static bool GetThresholdBiosKeyStatus()
        {
            // Asks the BIOS for its key list through a WMI method, passing user id 1, no input key
            // and the SIZE_4096 output size.
            WmiInterface wmiInterface = new WmiInterface();
            bool status = false;
            try
            {
                uint userid = 1;//USERID_WA
                byte[] corrKey = null;
                byte[] biosOut;

                LOG.Info("GetThresholdBiosKeyStatus...");
                if (wmiInterface.ExecuteWmiMethod(BiosCommands.BIOSKeyCmd, userid, 0, SizeOut.SIZE_4096, corrKey, out biosOut))
                {
                    LOG.Info("_wmiInterface.ExecuteWmiMethod success...");
                    // Reply layout as read here: byte 0 holds the key count, and entries start at
                    // byte 1, each 33 bytes after the previous one, with the flags in each entry's
                    // first byte. For two keys, the flags are read at offsets 1 and 34.
                    int keyCount = biosOut[0];
                    int idx = 1;
                    for (int i = 0; i < keyCount; i++)
                    {
                        // Only a flags byte exactly equal to 0x80 matches, and the first match
                        // ends the scan.
                        byte keyFlags = biosOut[idx];
                        idx = idx + 33;
                        //check threshold bit
                        if (keyFlags == 0x80)
                        {
                            LOG.Info("Threshold key exists");
                            status = true;
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure leaves status false.
                LOG.Debug("Exception in GetThresholdBiosKeyStatus" + ex.Message);
            }
            return status;
        }

        public static bool CheckIfDeviceFLIPReady()
        {
            bool isFlipReady = false;

            string settingVal = string.Empty;
            try
            {
                settingVal = BiosReader.GetBiosSettingValue(FLIP_BIOS_SETTING);
                LOG.Debug("CheckIfDeviceFLIPReady FLIP status value is" + settingVal);

                // Only this branch returns true. The other three differ only in what they log.
                if (settingVal.Contains(SETTING_VAL_ENABLED))
                {
                    LOG.Info("Device supports FLIP and the feature is enabled on the device");
                    isFlipReady = true;
                }
                else if (settingVal.Contains(SETTING_VAL_DISABLED) && !settingVal.Contains(SETTING_VAL_PDISABLED))
                {
                    // The Permanently Disabled exclusion is needed because that value also
                    // contains "Disabled". Without it, the permanent case would be logged as
                    // merely disabled.
                    LOG.Info("Device supports FLIP, but the feature is disabled on the device");
                    isFlipReady = false;
                }
                else if (settingVal.Contains(SETTING_VAL_PDISABLED))
                {
                    isFlipReady = false;
                    LOG.Info("Device supports FLIP, but the feature has been permanently disabled on the device");
                }
                else
                {
                    isFlipReady = false;
                    LOG.Info("Device does not support FLIP");
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as one from reading the BIOS setting, leaves the result
                // false.
                LOG.Debug("Exception in CheckIfDeviceFLIPReady" + ex.Message);
            }

            return isFlipReady;
        }

        public static bool IsQALoggingToggleON()
        {
            try
            {
                // Same parse rule as AllowTestParams: only a True or False value counts, and
                // anything else gives false.
                return bool.Parse(RegistryUtils.ReadValue(Registry.LocalMachine, QALoggingKeyPath, "QALogging"));
            }
            catch (Exception ex)
            {
                LOG.Debug("Error reading registry HwIdEnrollment: " + ex.Message);
                return false;
            }
        }

        public static bool IsBadSerialNumber(string SerialNumber)
        {
            try
            {
                // Checks run in this order: null or empty, then a trimmed value starting with
                // BADSERIALNUM, then any placeholder substring. "  1234ABC" fails at the second
                // check.
                if (string.IsNullOrEmpty(SerialNumber))
                {
                    LOG.Debug("IsBadSerialNumber : true");
                    return true;
                }

                //invalid values returned by BIOS
                if (SerialNumber.Trim().StartsWith(BADSERIALNUM))
                {
                    LOG.Debug("IsBadSerialNumber start with 1234 : true");
                    return true;
                }

                // Placeholders are matched with case-sensitive Contains anywhere in the string,
                // which is why both NOT_AVAILABLE and "not available" are listed. For example,
                // "Serial Number 01" counts as bad.
                List<string> invalidStr = new List<string>();
                invalidStr.Add("Serial Number");
                invalidStr.Add("To be filled by O.E.M.");
                invalidStr.Add("Default string");
                invalidStr.Add("NOT_AVAILABLE");
                invalidStr.Add("not available");
                invalidStr.Add("N/A");
                foreach (string item in invalidStr)
                {
                    if (SerialNumber.Contains(item))
                    {
                        LOG.Debug("IsBadSerialNumber invalid: true");
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                LOG.Debug("IsBadSerialNumber exception :" + ex.Message);
            }
            return false;
        }
       
    }
}
