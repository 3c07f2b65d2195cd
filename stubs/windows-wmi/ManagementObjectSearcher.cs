// Stand-in for Windows Management Instrumentation, as System.Management (Mono's throws on Linux):
// the members the code calls. It answers queries of the form
//   SELECT <properties or *> FROM <class> [WHERE <property> = <value>]
// in the given namespace (root\cimv2 when none is given), from the instances that $HOME/wmi.ini (the
// run folder) describes: a section [<namespace> <class>] an instance, then a line a property,
// <name> = <value>. Values are kept as text; a class with no instances gives an empty collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly IDictionary<string, string> _properties;

        internal ManagementBaseObject(IDictionary<string, string> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(IDictionary<string, string> properties) : base(properties)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly IList<ManagementObject> _objects;

        internal ManagementObjectCollection(IList<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly string InstancesFile = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", "wmi.ini");
        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var query = Regex.Match(_query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
                throw new ArgumentException("Invalid query: " + _query);
            var selected = query.Groups[1].Value.Split(',').Select(p => p.Trim()).ToList();
            return new ManagementObjectCollection(ReadInstances(_scope + " " + query.Groups[2].Value)
                .Where(instance => !query.Groups[3].Success || (instance.TryGetValue(query.Groups[3].Value, out var value)
                    && string.Equals(value, query.Groups[4].Value.Trim('\'', '"'), StringComparison.OrdinalIgnoreCase)))
                .Select(instance => new ManagementObject(selected.Contains("*") ? instance
                    : instance.Where(p => selected.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)))
                .ToList());
        }

        private static IEnumerable<Dictionary<string, string>> ReadInstances(string section)
        {
            Dictionary<string, string> instance = null;
            foreach (var line in (File.Exists(InstancesFile) ? File.ReadAllLines(InstancesFile) : new string[0]).Select(l => l.Trim()))
            {
                if (line.StartsWith("["))
                {
                    if (instance != null)
                        yield return instance;
                    instance = string.Equals(line, "[" + section + "]", StringComparison.OrdinalIgnoreCase) ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : null;
                }
                else if (instance != null && line.Contains("=") && !line.StartsWith(";"))
                    instance[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            if (instance != null)
                yield return instance;
        }

        public void Dispose()
        {
        }
    }
}
