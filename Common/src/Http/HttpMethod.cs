/*
 * Holds method names as plain strings, the form HttpRequest.Request takes for its method argument
 * and sets on HttpWebRequest.Method.
 */
namespace Common.Http
{
    /// <summary>
    /// Http method.
    /// </summary>
    public class HttpMethod
    {
        public static readonly string GET = "GET";

        //! PUT.
        public static readonly string PUT = "PUT";
        //! POST.
        public static readonly string POST = "POST";
        //! DELETE.
        public static readonly string DELETE = "DELETE";
        //! HEAD.
        public static readonly string HEAD = "HEAD";
    }
}
