// Stand-in for Windows' WMI (System.Management), which this machine lacks: Mono's System.Management throws
// NotImplementedException. It answers "SELECT * FROM <class>" for the two classes that src/Authentication.cs reads,
// with one object read from this machine. Used off Windows only (see src/Security.csproj). A test may set
// BaseboardSerialNumber to null, as a board that reports no serial number does.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        public static string BaseboardSerialNumber = Environment.MachineName;

        private readonly string _className;

        public ManagementObjectSearcher(string scope, string query)
        {
            _className = query.Substring(query.LastIndexOf(" FROM ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
        }

        public ManagementObjectCollection Get()
        {
            var objects = new List<ManagementObject>();

            if (_className.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                objects.Add(new ManagementObject("ProcessorId", File.ReadAllText("/etc/machine-id").Trim().Substring(0, 16).ToUpperInvariant()));
            }
            else if (_className.Equals("Win32_Baseboard", StringComparison.OrdinalIgnoreCase))
            {
                objects.Add(new ManagementObject("SerialNumber", BaseboardSerialNumber));
            }

            return new ManagementObjectCollection(objects);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementObject(string name, object value)
        {
            _properties[name] = value;
        }

        public object this[string propertyName]
        {
            get { return _properties[propertyName]; }
        }
    }
}
