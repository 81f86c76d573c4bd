using Newtonsoft.Json;
using System.Collections.Generic;

namespace Common.State
{
    /// <summary>
    /// Persisted as state.json. Fields are serialized by name, so renaming one drops its saved
    /// value on the next load.
    /// </summary>
    public class StateInfo
    {
        ///<summary>
        /// 迁移任务唯一ID;
        ///</summary>
        public string TaskId;

        ///<summary>
        /// 迁移任务当前状态; 
        ///</summary>
        public TaskStatus TaskCurrentStatus;

        ///<summary>
        /// SyncVolume, 获取时需要卸载卷，调整偏移，重新挂载，或者系统迁移完修改到SyncVolume;
        ///</summary>
        public string SourceVolume;

        ///<summary>
        /// 目的卷 key对应硬盘号DiskNumber;
        ///</summary>
        public Dictionary<string, string> DestVolume;

        ///<summary>
        /// VSS唯一ID
        ///</summary>
        public string VSSName;

        ///<summary>
        /// VSS ID
        ///</summary>
        public string VSSId;

        ///<summary>
        /// 取消VSS派发的情况下，需要保存迁移需要的Offset ;
        ///</summary>
        public long PartitionOffset;

        ///<summary>
        /// 中转服务器ip ;
        ///</summary>
        public string TransferCenterIP;


        /// <summary>
        /// Construction function.
        /// </summary>
        public StateInfo()
        {
            // Deserialization runs this constructor first, so any field absent from the JSON keeps
            // these defaults.
            TaskId = string.Empty;
            TaskCurrentStatus = TaskStatus.UNDISPOSED;
            SourceVolume = string.Empty;
            // Starts non-null so that StateManager.Reset can call Clear on it.
            DestVolume = new Dictionary<string, string>();
            VSSName = string.Empty;
            VSSId = string.Empty;
            PartitionOffset = 0;
            TransferCenterIP = string.Empty;
        }

        /// <summary>
        /// Serialize to json string.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// String to object.
        /// </summary>
        public static StateInfo ToObject(string jsonStr)
        {
            // An empty string, as returned for a missing file, yields null. Malformed JSON throws
            // instead.
            StateInfo info = JsonConvert.DeserializeObject(jsonStr, typeof(StateInfo)) as StateInfo;
            return info;
        }
    }
}
