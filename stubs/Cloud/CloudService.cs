// Stand-in for the cloud migration service and its console. It answers the agent client's signed
// requests (register, heartbeat, task detail) on 127.0.0.1 and takes console commands: list,
// create SOURCE [DISK=BYTES ...], pause TASK, start TASK, retry TASK, delete TASK.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BaiduBCE;
using BaiduBCE.Model;
using BaiduBCE.Utils;
using Newtonsoft.Json;

namespace Cloud
{
    public class Settings
    {
        public string address = "127.0.0.1";
        public int http_port = 8080;
        public int transfer_port = 9000;
        public string ak;
        public string sk;
        public string folder = "transfer";
    }

    public class CloudTask
    {
        public string id;
        public string source;
        public bool started;
        public bool retry;
        public bool exit;
        public bool finished;
        public string status;
        public double progress;
        public List<SubTask> sub_task = new List<SubTask>();
        public List<Disk_Map> disks = new List<Disk_Map>();
    }

    public class CloudService
    {
        private readonly Settings m_settings;
        private readonly HttpListener m_listener = new HttpListener();
        public readonly Dictionary<string, RegisterModel> Sources = new Dictionary<string, RegisterModel>();
        public readonly List<CloudTask> Tasks = new List<CloudTask>();
        public readonly TransferServer Transfer;

        public CloudService(Settings settings)
        {
            m_settings = settings;
            Transfer = new TransferServer(settings, DestinationDiskSize);
        }

        public void Start()
        {
            m_listener.Prefixes.Add(string.Format("http://{0}:{1}/", m_settings.address, m_settings.http_port));
            m_listener.Start();
            Transfer.Start();
            new Thread(() =>
            {
                while (m_listener.IsListening)
                {
                    try
                    {
                        Answer(m_listener.GetContext());
                    }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Close();
            Transfer.Stop();
        }

        private ulong? DestinationDiskSize(string serial)
        {
            lock (Tasks)
            {
                return Tasks.SelectMany(t => t.disks).Where(d => d.volume_id == serial).Select(d => (ulong?)d.size).FirstOrDefault();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            int status = 200;
            object answer;
            if (!Verify(request))
            {
                status = 403;
                answer = new { error = "signature does not match" };
            }
            else
            {
                lock (Tasks)
                {
                    answer = Route(request.HttpMethod, request.Url.AbsolutePath, request.QueryString["taskId"], body);
                }
                if (answer == null)
                {
                    status = 404;
                    answer = new { error = "not found" };
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The request must be signed with this service's key pair over its own method, path,
        /// query, host and date.
        /// </summary>
        private bool Verify(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"];
            string date = request.Headers["x-bce-date"];
            if (string.IsNullOrEmpty(authorization) || string.IsNullOrEmpty(date))
            {
                return false;
            }
            string[] parts = authorization.Split('/');
            return parts.Length == 6 && parts[1] == m_settings.ak && parts[2] == date
                && authorization == BceSigner.Sign(request.HttpMethod, request.RawUrl, request.Headers["Host"], date, m_settings.ak, m_settings.sk);
        }

        private object Route(string method, string path, string taskId, string body)
        {
            if (method == "POST" && path == AgentClient.REGISTER_PATH)
            {
                RegisterModel register = JsonConvert.DeserializeObject<RegisterModel>(body);
                string id = "ms-" + (Sources.Count + 1).ToString("D4");
                Sources[id] = register;
                Console.WriteLine("registered source {0} ({1}, {2} disks)", id, register.os_info, register.source_config.device_info.Count);
                return new RegisterResponseModel { success = true, migration_source_id = id };
            }
            if (method == "POST" && path == AgentClient.HEARTBEAT_PATH)
            {
                HeartBeatModel heartBeat = JsonConvert.DeserializeObject<HeartBeatModel>(body);
                if (!Sources.ContainsKey(heartBeat.migration_source_id ?? ""))
                {
                    return null;
                }
                HeartBeatResponseModel response = new HeartBeatResponseModel();
                CloudTask task = Tasks.LastOrDefault(t => t.source == heartBeat.migration_source_id);
                if (task != null)
                {
                    if (heartBeat.task_info.status == "error" && task.started)
                    {
                        task.started = false;
                        task.retry = false;
                        Console.WriteLine("task {0} reported an error and is stopped", task.id);
                    }
                    if (heartBeat.task_info.finished && !task.finished)
                    {
                        task.finished = true;
                        Console.WriteLine("task {0} finished", task.id);
                    }
                    task.status = heartBeat.task_info.status;
                    task.progress = heartBeat.task_info.progress;
                    task.sub_task = heartBeat.task_info.sub_task;
                    response.task_metadata = new TaskMetadata { id = task.id, started = task.started, retry = task.retry, exit = task.exit, dest_ip = m_settings.address };
                }
                return response;
            }
            if (method == "GET" && path == AgentClient.TASK_PATH)
            {
                CloudTask task = Tasks.FirstOrDefault(t => t.id == taskId);
                return task == null ? null : new TaskDetailResponseModel { task = new TaskDetail { desVolumeInfo = task.disks } };
            }
            return null;
        }

        /// <summary>
        /// Carries out one console command and returns what it did.
        /// </summary>
        public string Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return string.Empty;
            }
            lock (Tasks)
            {
                if (words[0] == "list")
                {
                    StringBuilder text = new StringBuilder();
                    foreach (KeyValuePair<string, RegisterModel> source in Sources)
                    {
                        text.AppendFormat("source {0}: {1} {2}, {3}\n", source.Key, source.Value.ip, source.Value.os_info,
                            string.Join(", ", source.Value.source_config.device_info.Select(d => d.device + " " + d.device_style + " " + d.size)));
                    }
                    foreach (CloudTask task in Tasks)
                    {
                        text.AppendFormat("task {0} of {1}: {2}, status {3}, progress {4}, {5}\n", task.id, task.source,
                            task.exit ? "deleted" : task.finished ? "finished" : task.started ? "started" : "paused", task.status, task.progress,
                            string.Join(", ", task.sub_task.Select(s => s.name + " " + s.progress)));
                    }
                    return text.ToString();
                }
                if (words[0] == "create" && words.Length >= 2 && Sources.ContainsKey(words[1]))
                {
                    Dictionary<string, ulong> sizes = words.Skip(2).Select(w => w.Split('=')).ToDictionary(w => "Disk " + w[0], w => ulong.Parse(w[1]));
                    CloudTask task = new CloudTask { id = "task-" + (Tasks.Count + 1).ToString("D4"), source = words[1], started = true };
                    foreach (DeviceInfo device in Sources[words[1]].source_config.device_info.Where(d => d.default_option))
                    {
                        Disk_Map disk = new Disk_Map { device = device.device, volume_id = "disk-" + Guid.NewGuid().ToString("N").Substring(0, 12) };
                        disk.size = sizes.ContainsKey(device.device) ? sizes[device.device] : device.size;
                        disk.partitions = device.partition_info.Where(p => p.default_option).Select(p => new Partition { partition = p.partition }).ToList();
                        task.disks.Add(disk);
                    }
                    Tasks.Add(task);
                    return string.Format("created task {0} for source {1}: {2}", task.id, task.source,
                        string.Join(", ", task.disks.Select(d => d.device + " -> " + d.volume_id + " " + d.size + " bytes, " + d.partitions.Count + " partitions")));
                }
                CloudTask target = words.Length >= 2 ? Tasks.FirstOrDefault(t => t.id == words[1]) : null;
                if (target == null)
                {
                    return "unknown command, source or task: " + line;
                }
                switch (words[0])
                {
                    case "pause":
                        target.started = false;
                        break;
                    case "start":
                        target.started = true;
                        break;
                    case "retry":
                        target.started = true;
                        target.retry = true;
                        break;
                    case "delete":
                        target.exit = true;
                        break;
                    default:
                        return "unknown command: " + line;
                }
                return string.Format("{0} task {1}", words[0], target.id);
            }
        }
    }
}
