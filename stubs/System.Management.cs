// Stand-in for WMI's process query (System.Management), for builds off Windows only: it answers
// "Select * From Win32_Process Where ParentProcessID=<id>" from /proc.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public ManagementObject(int processId)
        {
            properties["ProcessID"] = processId;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    /// <summary>The answer of a query; it holds no handle that Dispose must release.</summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        /// <summary>
        /// The processes whose parent id is the one after the last '=' of the query.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var parentId = int.Parse(query.Substring(query.LastIndexOf('=') + 1).Trim());
            var result = new ManagementObjectCollection();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                {
                    continue;
                }
                string stat;
                try
                {
                    stat = File.ReadAllText(Path.Combine(dir, "stat"));
                }
                catch (IOException)
                {
                    // The process ended meanwhile.
                    continue;
                }
                // "pid (command) state ppid ...": the command may hold spaces and brackets.
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (int.Parse(fields[1]) == parentId)
                {
                    result.Add(new ManagementObject(pid));
                }
            }
            return result;
        }

        public void Dispose()
        {
        }
    }
}
