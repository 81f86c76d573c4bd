using System;
using BaiduBCE.Model;
using BaiduBCE.Utils;
using Common;
using Common.Http;
using Common.Log;
using Newtonsoft.Json;

namespace BaiduBCE
{
    public class AgentClientConfig
    {
        /// <summary>
        /// Scheme and host, such as http://127.0.0.1; the port is kept apart.
        /// </summary>
        public string EndPoint;
        public string AccessKeyId;
        public string SecretAccessKey;
        public string Region;
        public string Port;
        public int Timeout;
        public string AgentVersion;
    }

    /// <summary>
    /// Client of the cloud migration service: each call sends a signed JSON request and reads the
    /// JSON answer.
    /// </summary>
    public class AgentClient
    {
        public static readonly string REGISTER_PATH = "/v1/migration/source";
        public static readonly string HEARTBEAT_PATH = "/v1/migration/heartbeat";
        public static readonly string TASK_PATH = "/v1/migration/task";

        private AgentClientConfig m_config;
        private HttpRequest m_httpRequest;

        public AgentClient(AgentClientConfig config)
        {
            m_config = config;
            m_httpRequest = new HttpRequest(config.EndPoint, config.Port);
        }

        /// <summary>
        /// A response with success false when the service gave no answer.
        /// </summary>
        public RegisterResponseModel RegisterMigrationSource(RegisterModel register)
        {
            return Send<RegisterResponseModel>(HttpMethod.POST, REGISTER_PATH, register) ?? new RegisterResponseModel();
        }

        /// <summary>
        /// Null when the service gave no answer.
        /// </summary>
        public HeartBeatResponseModel HeartBeat(HeartBeatModel heartBeat)
        {
            return Send<HeartBeatResponseModel>(HttpMethod.POST, HEARTBEAT_PATH, heartBeat);
        }

        /// <summary>
        /// Null when the service gave no answer.
        /// </summary>
        public TaskDetailResponseModel GetTaskDetail(string taskId)
        {
            return Send<TaskDetailResponseModel>(HttpMethod.GET, TASK_PATH + "?taskId=" + HttpUtility.UrlEncode(taskId), null);
        }

        private T Send<T>(string method, string uri, object body) where T : class
        {
            string bceDate = DateTimeManager.GetCanonicalTime();
            string host = string.Format("{0}:{1}", new Uri(m_config.EndPoint).Host, m_config.Port);
            string authorization = BceSigner.Sign(method, uri, host, bceDate, m_config.AccessKeyId, m_config.SecretAccessKey);
            string json = body == null ? string.Empty : JsonConvert.SerializeObject(body);
            string response = m_httpRequest.Request(uri, method, json, "application/json; charset=utf-8", authorization, bceDate);
            if (string.IsNullOrEmpty(response))
            {
                LogHelper.ErrorInfo(string.Format("no answer from {0} {1}.", method, uri));
                return null;
            }
            return JsonConvert.DeserializeObject<T>(response);
        }
    }
}
