using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Common.State
{
    /// <summary>
    /// Process-wide holder of the migration state. Every setter rewrites state.json at once, so a
    /// restart resumes from the last value set.
    /// </summary>
    public sealed class StateManager
    {
        /// <summary>
        /// volatile keeps the double-checked lock in GetInstance from publishing a partly
        /// constructed instance to another thread.
        /// </summary>
        private static volatile StateManager instance = null;
        private static readonly object locker = new object();
        private string stateFilePath;

        private StateInfo stateInfo;
        private readonly string STATE_FILE_NAME = "state.json";

        /// <summary>
        /// Construction fnction.
        /// </summary>
        private StateManager()
        {
            // The state file lives beside the executable, so that directory must be writable.
            stateFilePath = Path.Combine(PathManager.GetCurrentPath(), STATE_FILE_NAME);
            string content = FileManager.Read(stateFilePath);
            // A missing file gives null here and falls back to defaults. Corrupt JSON throws out
            // of the constructor and out of GetInstance.
            stateInfo = StateInfo.ToObject(content);
            if (stateInfo == null)
            {
                stateInfo = new StateInfo();
            }
        }

        /// <summary>
        /// Get or set the TaskId.
        /// </summary>
        public string TaskId
        {
            get
            {
                return stateInfo.TaskId;
            }
            set
            {
                stateInfo.TaskId = value;
                Save();
            }
        }
        /// <summary>
        /// Get or set the TaskCurrentStatus.
        /// </summary>
        public TaskStatus TaskCurrentStatus
        {
            get
            {
                return stateInfo.TaskCurrentStatus;
            }
            set
            {
                stateInfo.TaskCurrentStatus = value;
                Save();
            }
        }

        /// <summary>
        /// Get or set the source volume.
        /// </summary>
        public string SourceVolume
        {
            get
            {
                return stateInfo.SourceVolume;
            }
            set
            {
                stateInfo.SourceVolume = value;
                Save();
            }
        }
        /// <summary>
        /// Get or set the DestVolume.
        /// Key: disk num, Value: vol num.
        /// </summary>
        public Dictionary<string, string> DestVolume
        {
            get
            {
                // This returns the live dictionary. Changing its entries does not save anything;
                // only assigning the property or calling another setter writes the file.
                return stateInfo.DestVolume;
            }
            set
            {
                // Assigning null here makes a later Reset throw on Clear.
                stateInfo.DestVolume = value;
                Save();
            }
        }


        /// <summary>
        /// Set VSS name.
        /// </summary>
        public string VSSName
        {
            get
            {
                return stateInfo.VSSName;
            }
            set
            {
                stateInfo.VSSName = value;
                Save();
            }
        }

        /// <summary>
        /// Shadow volume id.
        /// </summary>
        public string VSSId
        {
            get { return stateInfo.VSSId; }
            set
            {
                stateInfo.VSSId = value;
                Save();
            }
        }

        /// <summary>
        /// Get or set start sector.
        /// </summary>
        public long PartitionOffset
        {
            get
            {
                return stateInfo.PartitionOffset;
            }
            set
            {
                stateInfo.PartitionOffset = value;
                Save();
            }
        }

        /// <summary>
        /// Get or set transfer center.
        /// </summary>
        public string TransferCenterIP
        {
            get { return stateInfo.TransferCenterIP; }
            set
            {
                stateInfo.TransferCenterIP = value;
                Save();
            }
        }

        /// <summary>
        /// Get instance.
        /// </summary>
        public static StateManager GetInstance()
        {
            // This first check avoids taking the lock once the instance exists. The second check
            // inside the lock stops two threads both constructing it.
            if (instance == null)
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        instance = new StateManager();
                    }
                }
            }
            return instance;
        }

        /// <summary>
        /// Reset all state.
        /// </summary>
        public void Reset()
        {
            // Fields are reset in place, so a dictionary obtained earlier from DestVolume is the
            // same object, now empty. One Save covers all changes.
            stateInfo.TaskId = string.Empty;
            stateInfo.TaskCurrentStatus = TaskStatus.UNDISPOSED;
            stateInfo.SourceVolume = string.Empty;
            stateInfo.DestVolume.Clear();
            stateInfo.VSSName = string.Empty;
            stateInfo.VSSId = string.Empty;
            stateInfo.PartitionOffset = 0;
            stateInfo.TransferCenterIP = string.Empty;
            Save();
        }

        /// <summary>
        /// Save state to the file.
        /// </summary>
        private void Save()
        {
            // The whole state is serialized and the file overwritten on each call. The sync and
            // heartbeat threads both save, so one at a time: the last write holds the last value.
            lock (locker)
            {
                string content = stateInfo.ToString();
                FileManager.Write(stateFilePath, content);
            }
        }
    }
}
