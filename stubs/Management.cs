// Stand-in for System.Management (WMI), which Mono does not implement. Compiled in place of the
// System.Management reference when the build is not on Windows (see RemoteFormulaAgent.csproj).
// It answers the one Win32_Process query that LocalChecks makes, from /proc.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Unlike System.Management, which runs any WQL query, this stub answers only FROM
    /// Win32_Process with an optional WHERE Name = '...'; any other class throws
    /// NotSupportedException, and any other WHERE clause is ignored, so every process is returned.
    /// </summary>
    internal sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            Match m = Regex.Match(query, @"FROM\s+(\w+)(?:\s+WHERE\s+Name\s*=\s*'([^']*)')?", RegexOptions.IgnoreCase);
            if (!m.Success || !string.Equals(m.Groups[1].Value, "Win32_Process", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("only Win32_Process is answered: " + query);
            var result = new ManagementObjectCollection();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try
                {
                    string[] args = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Split('\0');
                    string exe = ReadLink(Path.Combine(dir, "exe")) ?? args[0];
                    if (exe.Length == 0) continue;
                    string name = Path.GetFileName(exe);
                    if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
                    if (m.Groups[2].Success && !string.Equals(name, m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) continue;
                    var process = new ManagementObject();
                    process.properties["CommandLine"] = string.Join(" ", args);
                    process.properties["ProcessId"] = (uint)pid;
                    process.properties["Name"] = name;
                    result.Add(process);
                }
                catch (IOException) { } // the process ended while it was read
                catch (UnauthorizedAccessException) { }
            }
            return result;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ReadLink(string path)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
        }

        public void Dispose() { }
    }

    internal sealed class ManagementObjectCollection : List<ManagementObject> { }

    internal sealed class ManagementObject : IDisposable
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// A property that was never set gives null in this stub, whereas System.Management throws
        /// ManagementException for an unknown property name.
        /// </summary>
        public object this[string name] { get { object value; return properties.TryGetValue(name, out value) ? value : null; } }

        public void Dispose() { }
    }
}
