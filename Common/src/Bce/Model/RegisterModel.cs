using System.Collections.Generic;

namespace BaiduBCE.Model
{
    /// <summary>
    /// Registration of a migration source: the machine and its disks.
    /// </summary>
    public class RegisterModel
    {
        /// <summary>
        /// Field names are the JSON keys sent at registration, so they must not be renamed.
        /// </summary>
        public string version;
        public string ip;
        public string mac;
        public string os_info;
        public string image_family;
        /// <summary>
        /// Nested objects and lists start out empty rather than null, so they serialize as {} or []
        /// when left unset.
        /// </summary>
        public SourceConfig source_config = new SourceConfig();
        public TargetImageInfo target_image_info = new TargetImageInfo();
    }

    public class SourceConfig
    {
        public uint cpu;
        public ulong memory;
        public string start_mode;
        public string cpu_architecture;
        /// <summary>
        /// An empty list is sent as [] when no disk is added.
        /// </summary>
        public List<DeviceInfo> device_info = new List<DeviceInfo>();
    }

    public class TargetImageInfo
    {
        public string os_version;
        public string os_name;
        public string os_arch;
    }

    public class DeviceInfo
    {
        public string device;
        public ulong size;
        public bool default_option;
        public bool change_option;
        public string device_type;
        public string device_style;
        public List<PartitionInfo> partition_info = new List<PartitionInfo>();
    }

    public class PartitionInfo
    {
        public string partition;
        public ulong part_size;
        public ulong part_offset;
        public string file_system;
        public string mount_point;
        public string partition_windows_show;
        public bool default_option;
        public bool change_option;
    }

    /// <summary>
    /// When there is no answer, AgentClient returns this type as constructed: success false and a
    /// null id.
    /// </summary>
    public class RegisterResponseModel
    {
        public bool success;
        public string migration_source_id;
    }
}
