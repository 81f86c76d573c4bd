using Newtonsoft.Json;

namespace BaiduBCE.Model
{
    /// <summary>
    /// The user's settings, stored as JSON beside the executable.
    /// </summary>
    public class UserConfig
    {
        public string host;
        public string port;
        public string ak;
        public string sk;
        public string region;
        public string agent_version;
        public string url_version;

        public static UserConfig ToObject(string jsonStr)
        {
            return JsonConvert.DeserializeObject(jsonStr, typeof(UserConfig)) as UserConfig;
        }
    }
}
