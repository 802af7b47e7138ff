namespace IXVEVO.SmartHealthLib.Utils
{
    public static class Constants
    {
        /// <summary>
        /// Full name of the SmartHealth policy key, for Registry.GetValue and SetValue.
        /// </summary>
        public static string SHPoliciesRegistryPath => @"HKEY_LOCAL_MACHINE\" + DeviceInformation.SH_REGISTRY_PATH;
    }
}
