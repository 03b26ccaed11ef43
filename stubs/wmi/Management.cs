// Stand-in for Windows' WMI where there is none (Mono on Linux): just the System.Management members that
// LauncherCore.CheckLegacyDownloader calls. It answers "SELECT <properties> FROM Win32_Process WHERE Name = '<a>'
// OR Name = '<b>' ..." from this machine's running processes (/proc); any other query throws ManagementException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!properties.TryGetValue(propertyName, out value)) throw new ManagementException("Not found");
                return value;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() { return objects.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex ProcessQuery = new Regex(
            @"^\s*SELECT\s+(?<property>\w+)(\s*,\s*(?<property>\w+))*\s+FROM\s+Win32_Process\s+WHERE\s+Name\s*=\s*'(?<name>[^']*)'(\s+OR\s+Name\s*=\s*'(?<name>[^']*)')*\s*$",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// Only Name and CommandLine can be selected in this stub; real WMI accepts any
        /// Win32_Process property, such as ProcessId.
        /// </summary>
        static readonly string[] Known = { "Name", "CommandLine" };
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = ProcessQuery.Match(query ?? "");
            if (!match.Success) throw new ManagementException("Invalid query");
            var selected = new List<string>();
            foreach (Capture property in match.Groups["property"].Captures)
            {
                string known = Known.FirstOrDefault(k => string.Equals(k, property.Value, StringComparison.OrdinalIgnoreCase));
                if (known == null) throw new ManagementException("Invalid query");
                selected.Add(known);
            }
            var names = new HashSet<string>(match.Groups["name"].Captures.Cast<Capture>().Select(c => c.Value), StringComparer.OrdinalIgnoreCase);
            var processes = new List<ManagementBaseObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                if (!Path.GetFileName(folder).All(char.IsDigit)) continue;
                string[] arguments;
                try
                {
                    arguments = File.ReadAllText(Path.Combine(folder, "cmdline")).TrimEnd('\0').Split('\0');
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                if (arguments[0].Length == 0) continue;
                string name = Path.GetFileName(arguments[0]);
                if (!names.Contains(name)) continue;
                // CommandLine is rebuilt from the NUL-separated /proc arguments, quoting only
                // those with spaces, whereas real WMI reports the command line the process was
                // started with.
                string command = string.Join(" ", arguments.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
                processes.Add(new ManagementBaseObject(selected.Distinct().ToDictionary(p => p, p => (object)(p == "Name" ? name : command), StringComparer.OrdinalIgnoreCase)));
            }
            return new ManagementObjectCollection(processes);
        }

        public void Dispose() { }
    }
}
