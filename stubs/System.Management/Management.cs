// Stand-in for WMI (System.Management) off Windows: the three classes that Common.SystemManager
// reads, from this machine and from the machine folder named by AGENT_MACHINE.
//   Win32_PhysicalMemory.Capacity (ulong)           MemTotal of /proc/meminfo
//   Win32_Processor.NumberOfLogicalProcessors (uint) the processor count
//   Win32_OperatingSystem.Caption (string)           the "caption" line of machine.txt
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementClass : IDisposable
    {
        private readonly string m_path;

        public ManagementClass(string path)
        {
            m_path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            switch (m_path)
            {
                // This stub gives one instance with the kernel's MemTotal in bytes, which is below
                // the installed memory; WMI gives one Win32_PhysicalMemory per module and one
                // Win32_Processor per socket.
                case "Win32_PhysicalMemory":
                    string total = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                    properties["Capacity"] = ulong.Parse(total.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
                    break;
                case "Win32_Processor":
                    properties["NumberOfLogicalProcessors"] = (uint)Environment.ProcessorCount;
                    break;
                case "Win32_OperatingSystem":
                    string machine = Path.Combine(Environment.GetEnvironmentVariable("AGENT_MACHINE") ?? ".", "machine.txt");
                    properties["Caption"] = File.ReadLines(machine).Where(l => l.StartsWith("caption ")).Select(l => l.Substring(8).Trim()).FirstOrDefault();
                    break;
                default:
                    // Other class names throw NotSupportedException here, where WMI would return
                    // that class's instances.
                    throw new NotSupportedException(m_path);
            }
            return new ManagementObjectCollection(new ManagementObject(properties));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly ManagementObject[] m_objects;

        public ManagementObjectCollection(params ManagementObject[] objects)
        {
            m_objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        public ManagementObject(Dictionary<string, object> properties)
        {
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; private set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> m_values;

        public PropertyDataCollection(Dictionary<string, object> values)
        {
            m_values = values;
        }

        public PropertyData this[string name]
        {
            get { return new PropertyData(m_values[name]); }
        }
    }

    public class PropertyData
    {
        public PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}
