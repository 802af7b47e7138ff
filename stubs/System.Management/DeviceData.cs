// Stand-in for WMI and the BIOS behind it, for Mono, whose System.Management throws
// NotImplementedException. It answers from a device data file, read at each call, that the
// ZALLERIA_WMI_DEVICE environment variable names:
//   { "<namespace>": { "<class>": [ { "<property>": value, ... }, ... ] },
//     "methods": { "<method>": { "<command>": { "<property>": value, ... } } } }
// Namespaces and classes match without regard to case. A number is a uint, an array of numbers a
// byte[]. Events come from files "<class>*.json" (one object of properties each) dropped in the
// folder ZALLERIA_WMI_EVENTS names.
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    internal static class DeviceData
    {
        public const string DeviceFileVariable = "ZALLERIA_WMI_DEVICE";
        public const string EventFolderVariable = "ZALLERIA_WMI_EVENTS";

        private static JObject Load()
        {
            var path = Environment.GetEnvironmentVariable(DeviceFileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new ManagementException(ManagementStatus.InvalidNamespace, $"No device data file in {DeviceFileVariable}.");
            }
            return JObject.Parse(File.ReadAllText(path));
        }

        private static JToken Find(JToken parent, string name)
        {
            return (parent as JObject)?.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        /// <summary>
        /// "\\server\root\cimv2" and "root\CIMV2" name the same namespace.
        /// </summary>
        public static string NamespaceOf(string path)
        {
            path = path.Replace('/', '\\');
            if (path.StartsWith(@"\\"))
            {
                var rootIndex = path.IndexOf('\\', 2);
                path = rootIndex < 0 ? string.Empty : path.Substring(rootIndex + 1);
            }
            return path;
        }

        public static JToken Namespace(string nameSpace)
        {
            return Find(Load(), NamespaceOf(nameSpace)) ?? throw new ManagementException(ManagementStatus.InvalidNamespace, nameSpace);
        }

        public static ManagementObjectCollection Instances(string nameSpace, string className, string whereName = null, string whereValue = null)
        {
            var instances = Find(Namespace(nameSpace), className) ?? throw new ManagementException(ManagementStatus.InvalidClass, className);
            return new ManagementObjectCollection(instances.Children<JObject>()
                .Where(instance => whereName == null || Convert.ToString(ToValue(Find(instance, whereName))) == whereValue)
                .Select(instance => new ManagementObject(nameSpace, className, ToProperties(instance)))
                .ToList());
        }

        public static ManagementBaseObject MethodResult(string methodName, uint command)
        {
            var result = Find(Find(Find(Load(), "methods"), methodName), command.ToString()) as JObject
                ?? throw new ManagementException(ManagementStatus.MethodNotImplemented, $"{methodName} has no result for command {command}.");
            return new ManagementBaseObject(ToProperties(result));
        }

        public static Collections.Generic.Dictionary<string, object> ToProperties(JObject instance)
        {
            return instance.Properties().ToDictionary(p => p.Name, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase);
        }

        private static object ToValue(JToken token)
        {
            switch (token?.Type)
            {
                case JTokenType.Integer:
                    return token.Value<uint>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Array:
                    return token.Select(item => item.Value<byte>()).ToArray();
                case null:
                case JTokenType.Null:
                    return null;
                default:
                    return token.ToString();
            }
        }
    }
}
