using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public class HMACManager
    {
        /// <summary>
        /// HMAC-SHA256 of the message, keyed with the secret: a one-way digest, not encryption.
        /// </summary>
        /// <param name="message">Message to be signed.</param>
        /// <param name="secret">Key of the HMAC.</param>
        /// <returns>The digest as lowercase hex.</returns>
        public static string HmacSha256(string message, string secret)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            // Both key and message are taken as UTF-8 bytes.
            byte[] keyByte = encoding.GetBytes(secret);
            byte[] messageBytes = encoding.GetBytes(message);

            using (HMACSHA256 hmacsha256 = new HMACSHA256(keyByte))
            {
                byte[] hashMessage = hmacsha256.ComputeHash(messageBytes);
                // convert to hex
                // 此处转换需要xx格式, x将不足的位数以‘0’补全
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < hashMessage.Length; i++)
                {
                    // For example, byte 10 becomes "0a", so a 32-byte digest always yields 64
                    // lowercase hex characters.
                    stringBuilder.Append(hashMessage[i].ToString("x2"));
                }
                return stringBuilder.ToString();
            }
        }
    }
}
