/*
 * Holds shared HTTP constants; HttpRequest encodes request bodies with the encoding name here.
 */
namespace Common.Http
{
    /// <summary>
    /// Http constant variables.
    /// </summary>
    public class HttpConst
    {
        public static readonly string AGENT_VERSION = "0.1.0";

        public static readonly string DEFAULT_SERVICE_DOMAIN = "bcebcc.com";

        public static readonly string DEFAULT_ENCODING = "UTF-8";

        /// <summary>
        /// Ports are strings because HttpRequest splices them into "host:port" text.
        /// </summary>
        public static readonly string HTTP_PORT = "80";

        public static readonly string HTTPS_PORT = "443";
    }
}
