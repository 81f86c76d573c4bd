using System;
using System.Linq;
using System.Text;

namespace Common.Http
{
    /// <summary>
    /// Its name clashes with System.Web.HttpUtility, hence the full qualification below.
    /// </summary>
    public class HttpUtility
    {
        public static string UrlEncode(string url)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < url.Length; i++)
            {
                // Encodes one character at a time, a surrogate pair as one. A space becomes "+",
                // which has length 1, so the raw space is kept.
                string _char = url.Substring(i, char.IsSurrogatePair(url, i) ? 2 : 1);
                i += _char.Length - 1;
                string sEncode = System.Web.HttpUtility.UrlEncode(_char, Encoding.UTF8);
                // 将不符合ASCII的信息进行UrlEncode转换
                if (sEncode.Length > 1)
                {
                    // Uppercases escapes, for example "é" gives "%C3%A9" rather than "%c3%a9".
                    builder.Append(sEncode.ToUpper());
                }
                else
                {
                    builder.Append(_char);
                }
            }
            return builder.ToString();
        }
    }
}
