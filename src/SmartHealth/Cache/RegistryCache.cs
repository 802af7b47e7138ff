/*
 * Reads and writes single string values in the Windows registry for callers that pass a
 * RegistryObject carrying a key name, value name and value. Both public methods take an untyped
 * argument, cast it, and delegate to a private helper. Failures are logged and swallowed: a failed
 * write leaves the registry unchanged, and a failed read returns null.
 */
namespace IXVEVO.SmartHealth.Cache
{
    using System;
    using log4net;
    using Microsoft.Win32;
    using Newtonsoft.Json;

    public class RegistryCache : ICache
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(RegistryCache));

        public void WriteToCache(object data)
        {
            try
            {
                // A null or non-RegistryObject argument throws here, and the catch below only logs
                // it.
                RegistryObject registryObject = (RegistryObject)data;
                StoreInRegistry(registryObject.KeyName, registryObject.ValueName, registryObject.Value);
                LOG.Debug($"Cached {registryObject.Value}");
            }
            catch (Exception ex)
            {
                LOG.Error($"Error occured while writing to registry: {ex.Message}");
            }
        }

        public void ClearCache()
        {
        }

        public string ReadFromCache(object data)
        {
            try
            {
                RegistryObject registryObject = (RegistryObject)data;
                return ReadFromRegistry(registryObject.KeyName, registryObject.ValueName);
            }
            catch (Exception ex)
            {
                LOG.Error($"Error occured while reading from registry: {ex.Message}");
                return null;
            }
        }

        private void StoreInRegistry(string keyName, string valueName, String value)
        {
            try
            {
                // Registry.SetValue needs a full key path starting with a root hive such as
                // HKEY_LOCAL_MACHINE, and creates the key if it is missing.
                Registry.SetValue(keyName, valueName, value);
            }
            catch (Exception ex)
            {
                LOG.Debug("Exception occured when caching " + value);
                LOG.Error("Exception message: " + ex.Message);
            }
        }

        private string ReadFromRegistry(string keyName, string valueName)
        {
            try
            {
                // Registry.GetValue gives null both when the key is missing and, with this
                // default, when the value is missing, so both cases return null.
                object value = Registry.GetValue(keyName, valueName, null);
                return value != null ? value.ToString() : null;
            }
            catch (Exception ex)
            {
                LOG.Error($"Error occured while reading to registry: {ex.Message}");
                return null;
            }
        }
    }
}
