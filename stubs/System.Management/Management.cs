// Stand-in for Windows' WMI (System.Management): Mono's own assembly throws NotImplementedException.
// It answers only the two queries the service makes, from this machine's own facts:
//   select * from Win32_Processor                  -> one object per physical processor, Name = its model name
//   Select * from Win32_Service where ProcessId = N -> the service that mono-service process N hosts
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Each object carries only a Name property, so reading any other property, such as a
    /// processor's NumberOfCores or a service's DisplayName, throws ManagementException here,
    /// whereas real WMI Win32_Processor and Win32_Service objects carry those properties.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string name) { properties["Name"] = name; }

        public object this[string propertyName]
        {
            get
            {
                if (!properties.TryGetValue(propertyName, out var value))
                    throw new ManagementException("Not found");
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string name) : base(name) { }
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public int Count => items.Count;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString ?? ""; }

        public ManagementObjectCollection Get()
        {
            // Only these two exact query shapes are answered; a query naming columns (for example
            // select Name from Win32_Processor) or any other class gives "Invalid query", whereas
            // real WMI answers any valid WQL query.
            var processor = Regex.Match(query, @"^\s*select\s+\*\s+from\s+Win32_Processor\s*$", RegexOptions.IgnoreCase);
            if (processor.Success)
                return new ManagementObjectCollection(Processors().Select(n => new ManagementObject(n)).ToList());
            var service = Regex.Match(query, @"^\s*select\s+\*\s+from\s+Win32_Service\s+where\s+ProcessId\s*=\s*(\d+)\s*$", RegexOptions.IgnoreCase);
            if (service.Success)
            {
                var name = HostedService(int.Parse(service.Groups[1].Value));
                var found = new List<ManagementObject>();
                if (name != null) found.Add(new ManagementObject(name));
                return new ManagementObjectCollection(found);
            }
            throw new ManagementException("Invalid query");
        }

        /// <summary>Model names, one per physical package (cpuinfo's physical id; lscpu where cpuinfo has no model name).</summary>
        private static IEnumerable<string> Processors()
        {
            var packages = new Dictionary<string, string>();
            string model = null, package = "0";
            foreach (var line in File.ReadAllLines("/proc/cpuinfo").Concat(new[] { "" }))
            {
                var parts = line.Split(new[] { ':' }, 2);
                var key = parts[0].Trim();
                if (key == "model name") model = parts[1].Trim();
                else if (key == "physical id") package = parts[1].Trim();
                else if (key == "" && model != null)
                {
                    if (!packages.ContainsKey(package)) packages[package] = model;
                    model = null; package = "0";
                }
            }
            if (packages.Count > 0) return packages.Values;
            return new[] { LscpuModelName() };
        }

        private static string LscpuModelName()
        {
            var start = new ProcessStartInfo("lscpu") { RedirectStandardOutput = true, UseShellExecute = false };
            start.EnvironmentVariables["LC_ALL"] = "C";
            using (var lscpu = Process.Start(start))
            {
                var output = lscpu.StandardOutput.ReadToEnd();
                lscpu.WaitForExit();
                var match = Regex.Match(output, @"^Model name:\s*(.+)$", RegexOptions.Multiline);
                return match.Success ? match.Groups[1].Value.Trim() : "Unknown";
            }
        }

        /// <summary>
        /// The name that mono-service runs its service under: its -n: argument, else (for this
        /// process) the ServiceName of the first service the hosted assembly defines.
        /// </summary>
        private static string HostedService(int processId)
        {
            string[] args;
            try { args = File.ReadAllText("/proc/" + processId + "/cmdline").Split('\0'); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            var host = Array.FindIndex(args, a => Path.GetFileName(a) == "mono-service.exe");
            if (host < 0) return null;
            var hostArgs = args.Skip(host + 1).Where(a => a != "").ToList();
            var named = hostArgs.FirstOrDefault(a => a.StartsWith("-n:"));
            if (named != null) return named.Substring(3);
            var assemblyPath = hostArgs.FirstOrDefault(a => !a.StartsWith("-"));
            if (processId != Process.GetCurrentProcess().Id || assemblyPath == null) return null;
            var hosted = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => !a.IsDynamic && string.Equals(Path.GetFileName(a.Location), Path.GetFileName(assemblyPath), StringComparison.OrdinalIgnoreCase));
            var serviceType = hosted?.GetTypes().FirstOrDefault(t => !t.IsAbstract && IsService(t));
            if (serviceType == null) return null;
            var service = Activator.CreateInstance(serviceType);
            return serviceType.GetProperty("ServiceName").GetValue(service, null) as string;
        }

        private static bool IsService(Type type)
        {
            for (var t = type.BaseType; t != null; t = t.BaseType)
                if (t.FullName == "System.ServiceProcess.ServiceBase") return true;
            return false;
        }
    }
}
