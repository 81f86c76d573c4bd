using Common.Log;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Common.Http
{
    /// <summary>
    /// Http client.
    /// </summary>
    public class HttpRequest
    {
        private string m_host;
        private string m_port;

        /// <summary>
        /// Construction function.
        /// </summary>
        /// <param name="host">Host.</param>
        /// <param name="port">Port.</param>
        public HttpRequest(string host, string port)
        {
            m_host = host;
            m_port = port;
        }

        /// <summary>
        /// Post http request.
        /// </summary>
        /// <param name="uri">Uri.</param>
        /// <param name="method">Method.</param>
        /// <param name="body">Body.</param>
        /// <param name="contentType">Content type.</param>
        /// <param name="authentication">Authentication token.</param>
        /// <returns></returns>
        public string Request(string uri, string method, string body, 
            string contentType, string authentication, string bceDate)
        {
            try
            {
                string url = string.Format("{0}:{1}{2}", m_host, m_port, uri);
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                request.Method = method;
                request.ContentType = contentType;
                // The Host header always includes the port, even 80 or 443, for example
                // "a.bcebcc.com:443".
                request.Host = string.Format("{0}:{1}", new Uri(m_host).Host, m_port);
                // Date and authorization are passed in ready-made; this class performs no signing.
                request.Headers.Add("x-bce-date", bceDate);
                request.Headers.Add("Authorization", authentication);

                // write body
                if (body.Length > 0)
                {
                    // A body is sent only when non-empty. A null body throws, is caught below, and
                    // yields an empty result.
                    using (Stream stream = request.GetRequestStream())
                    {
                        byte[] data = Encoding.GetEncoding(HttpConst.DEFAULT_ENCODING).GetBytes(body);
                        stream.Write(data, 0, data.Length);
                    }
                }

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    string rsp = string.Empty;
                    // Other success codes such as 201 or 204 return an empty string. Error
                    // statuses arrive as WebException instead.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            rsp = reader.ReadToEnd();
                        }
                    }
                    else
                    {
                        LogHelper.ErrorInfo("HttpRequest Post Failed.");
                    }
                    return rsp;
                }
            }
            catch (WebException webException)
            {
                // The server's error body replaces the message in the log when present; a failure
                // with no response, such as a refused connection, logs the message. Callers get
                // an empty string either way, the same as an empty 200 body.
                string exceptionMsg = webException.Message;
                if (webException.Response != null)
                {
                    using (var reader = new StreamReader(webException.Response.GetResponseStream()))
                    {
                        exceptionMsg = reader.ReadToEnd();
                    }
                    webException.Response.Close();
                }
                LogHelper.ErrorInfo(exceptionMsg, webException);
                return string.Empty;
            }
            catch (Exception e)
            {
                LogHelper.ErrorInfo("HttpRequest::Post", e);
                return string.Empty;
            }
        }
    }
}
