// Stand-in for WMI as System.Management reaches it (ConnectionOptions, ManagementScope, ObjectQuery,
// ManagementObjectSearcher and the objects it finds), whose Mono build throws NotImplementedException.
// It answers root\CIMV2's Win32_PnPEntity from the simulated device list of the DevicesDbIf stand-in,
// read through its own code: one object per device node, its description as Caption; every listed
// node works (ConfigManagerErrorCode 0). A WHERE clause of the form
// "Property = value" keeps the objects whose property reads as that value.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DRAVEVIO.NordeNo.DevicesDbIf;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public enum AuthenticationLevel
    {
        Default = 0
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        internal readonly string Path;

        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = path;
        }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Wql = new Regex(@"^SELECT \* FROM (\w+)(?: WHERE (\w+) = '?([^']*)'?)?$", RegexOptions.IgnoreCase);
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>Runs the query against the device list as it is now.</summary>
        public ManagementObjectCollection Get()
        {
            Match match = Wql.Match(query.QueryString.Trim());
            if (!match.Success || !scope.Path.EndsWith(@"\root\CIMV2", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(match.Groups[1].Value, "Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only root\\CIMV2's Win32_PnPEntity is stood in for: " + query.QueryString);
            }
            var list = new DevicesDbIf(null, null, true);
            IEnumerable<ManagementObject> objects = list.Devices.Select(device => new ManagementObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "Caption", list.GetProperty(device, DevicesDbIf.SPDRP.SPDRP_DEVICEDESC) },
                { "ConfigManagerErrorCode", 0u }
            }));
            if (match.Groups[2].Success)
            {
                objects = objects.Where(o => Convert.ToString(o[match.Groups[2].Value]) == match.Groups[3].Value);
            }
            return new ManagementObjectCollection(objects.ToList());
        }

        public void Dispose()
        {
        }
    }
}
