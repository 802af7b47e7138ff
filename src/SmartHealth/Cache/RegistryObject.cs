/*
 * Holds one registry key name, value name and value as plain strings.
 */
namespace IXVEVO.SmartHealth.Cache
{
    public class RegistryObject
    {
        public string KeyName;
        public string ValueName;
        public string Value;
    }
}
