using System.Collections.Generic;

namespace BaiduBCE.Model
{
    /// <summary>
    /// A task's disk map: for each source disk, its destination disk and the source volumes to
    /// copy.
    /// </summary>
    public class TaskDetailResponseModel
    {
        public TaskDetail task = new TaskDetail();
    }

    public class TaskDetail
    {
        public List<Disk_Map> desVolumeInfo = new List<Disk_Map>();
    }

    public class Disk_Map
    {
        /// <summary>
        /// The source disk, as "Disk N".
        /// </summary>
        public string device;
        /// <summary>
        /// The destination disk's serial.
        /// </summary>
        public string volume_id;
        public ulong size;
        public List<Partition> partitions = new List<Partition>();
    }

    public class Partition
    {
        /// <summary>
        /// A source volume path, \\?\Volume{…}\.
        /// </summary>
        public string partition;
    }
}
