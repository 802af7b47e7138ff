// Stand-in for WMI's objects, classes and queries: see DeviceData.cs.
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ManagementStatus
    {
        NotFound = unchecked((int)0x80041002),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        MethodNotImplemented = unchecked((int)0x8004102F)
    }

    public class ManagementException : SystemException
    {
        public ManagementException(ManagementStatus errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ManagementStatus ErrorCode { get; }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _properties;

        internal PropertyDataCollection(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public PropertyData this[string propertyName] => _properties.TryGetValue(propertyName, out var value)
            ? new PropertyData(value)
            : throw new ManagementException(ManagementStatus.NotFound, $"Property '{propertyName}' not found.");
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> PropertyValues;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            PropertyValues = properties;
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(PropertyValues);

        public object this[string propertyName]
        {
            get => Properties[propertyName].Value;
            set => PropertyValues[propertyName] = value;
        }

        /// <summary>
        /// Does nothing in this stub; the System.Management object releases the WMI object it
        /// wraps.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string nameSpace, string className, Dictionary<string, object> properties) : base(properties)
        {
            NamespacePath = nameSpace;
            ClassName = className;
        }

        internal string NamespacePath { get; }

        internal string ClassName { get; }

        /// <summary>
        /// The instance is read with its properties already.
        /// </summary>
        public void Get()
        {
        }

        /// <summary>
        /// Ignores methodName and returns an empty property set, unlike System.Management, which
        /// returns an object holding the in-parameters the method declares.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The BIOS methods take InData (an hpqBDataIn) and answer OutData, the device file's
        /// result for InData's Command.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var inData = (ManagementBaseObject)inParameters["InData"];
            var outData = DeviceData.MethodResult(methodName, Convert.ToUInt32(inData["Command"]));
            return new ManagementBaseObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["OutData"] = outData });
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : this(new ManagementPath(path))
        {
        }

        public ManagementClass(ManagementPath path) : base(path.NamespacePath, path.ClassName, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase))
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            return DeviceData.Instances(NamespacePath, ClassName);
        }

        public ManagementObject CreateInstance()
        {
            // Starts with no properties in this stub, unlike System.Management, where a new
            // instance carries every property its class defines.
            return new ManagementObject(NamespacePath, ClassName, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    /// <summary>
    /// "namespace:class", or the two set apart.
    /// </summary>
    public class ManagementPath
    {
        public ManagementPath()
        {
        }

        internal ManagementPath(string path)
        {
            var separator = path.IndexOf(':');
            NamespacePath = separator < 0 ? string.Empty : path.Substring(0, separator);
            ClassName = path.Substring(separator + 1);
        }

        public string NamespacePath { get; set; }

        public string ClassName { get; set; }
    }

    public class ConnectionOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, null)
        {
        }

        /// <summary>
        /// The options are ignored here; in System.Management they set how the connection is made,
        /// such as its credentials.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
        }

        internal string Path { get; }

        /// <summary>
        /// Fails as WMI does when the namespace is not there.
        /// </summary>
        public void Connect()
        {
            DeviceData.Namespace(Path);
        }
    }

    public class ObjectQuery
    {
        /// <summary>
        /// This stub parses only SELECT * FROM class with at most one WHERE property='value' test
        /// and throws InvalidQuery for anything else, unlike WMI, which accepts fuller WQL such as
        /// AND, OR or a list of properties.
        /// </summary>
        private static readonly Regex Select = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);

        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        internal string QueryString { get; }

        /// <summary>
        /// "SELECT * FROM class [WHERE property='value']", the only form the callers send.
        /// </summary>
        internal ManagementObjectCollection Run(string nameSpace)
        {
            var match = Select.Match(QueryString);
            if (!match.Success)
            {
                throw new ManagementException(ManagementStatus.InvalidQuery, QueryString);
            }
            var whereName = match.Groups[2].Success ? match.Groups[2].Value : null;
            var whereValue = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
            return DeviceData.Instances(nameSpace, match.Groups[1].Value, whereName, whereValue);
        }

        internal string ClassName => Select.Match(QueryString).Groups[1].Value;
    }

    public class EventQuery : ObjectQuery
    {
        public EventQuery(string query) : base(query)
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(string scope, string query) : this(new ManagementScope(scope), new ObjectQuery(query))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope.Path;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            return _query.Run(_scope);
        }
    }
}
