using System.Collections.Generic;

namespace BaiduBCE.Model
{
    /// <summary>
    /// The agent's periodic report: its source id and the progress of its task.
    /// </summary>
    public class HeartBeatModel
    {
        public string migration_source_id;
        public HeartBeatTaskInfo task_info = new HeartBeatTaskInfo();
    }

    public class HeartBeatTaskInfo
    {
        public string task_id;
        public string status;
        public List<SubTask> sub_task = new List<SubTask>();
        public bool finished;
        public double progress;
    }

    public class SubTask
    {
        public string name;
        public string start_time;
        public string end_time;
        public double progress;
    }

    /// <summary>
    /// The service's answer: what the console has asked of the source's task.
    /// </summary>
    public class HeartBeatResponseModel
    {
        public TaskMetadata task_metadata = new TaskMetadata();
    }

    public class TaskMetadata
    {
        public string id;
        public bool started;
        public bool retry;
        public bool exit;
        public string dest_ip;
    }
}
