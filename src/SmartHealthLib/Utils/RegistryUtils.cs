using Microsoft.Win32;

namespace IXVEVO.SmartHealthLib.Utils
{
    public static class RegistryUtils
    {
        /// <summary>
        /// The value as text, or null when the key or the value is missing.
        /// </summary>
        public static string ReadValue(RegistryKey root, string path, string name)
        {
            using (var key = root.OpenSubKey(path))
            {
                return key?.GetValue(name)?.ToString();
            }
        }
    }
}
