namespace BaiduBCE.Const
{
    /// <summary>
    /// Constants of the cloud migration service's client.
    /// </summary>
    public class BceConfig
    {
        /// <summary>
        /// The user's settings (host, port, keys), read from beside the executable.
        /// </summary>
        public static readonly string USER_CONFIGURE_FILE_NAME = "user_config.json";
    }
}
