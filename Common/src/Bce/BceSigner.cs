using System;
using System.Linq;
using Common;
using Common.Http;

namespace BaiduBCE.Utils
{
    /// <summary>
    /// Signs requests to the cloud migration service with HMAC-SHA256 over the access key pair.
    /// </summary>
    public class BceSigner
    {
        public static readonly string AUTH_VERSION = "bce-auth-v1";

        public static readonly string SIGNED_HEADERS = "host;x-bce-date";

        public static readonly int EXPIRATION_SECONDS = 1800;

        /// <summary>
        /// The Authorization value of one request: the prefix (version, ak, timestamp, expiry),
        /// the signed header names and the signature, joined by '/'. The signing key is the hex
        /// HMAC of the prefix under sk; the signature is the hex HMAC, under that key, of the
        /// canonical request: method, encoded path, sorted query and the signed headers.
        /// </summary>
        public static string Sign(string method, string uri, string host, string bceDate, string ak, string sk)
        {
            string prefix = string.Format("{0}/{1}/{2}/{3}", AUTH_VERSION, ak, bceDate, EXPIRATION_SECONDS);
            string signingKey = HMACManager.HmacSha256(prefix, sk);

            string[] pathAndQuery = uri.Split(new char[] { '?' }, 2);
            string path = HttpUtility.UrlEncode(pathAndQuery[0]).Replace("%2F", "/");
            string query = pathAndQuery.Length > 1
                ? string.Join("&", pathAndQuery[1].Split('&').OrderBy(p => p, StringComparer.Ordinal))
                : string.Empty;
            string canonicalRequest = string.Join("\n", method, path, query,
                "host:" + HttpUtility.UrlEncode(host), "x-bce-date:" + HttpUtility.UrlEncode(bceDate));

            return string.Join("/", prefix, SIGNED_HEADERS, HMACManager.HmacSha256(canonicalRequest, signingKey));
        }
    }
}
