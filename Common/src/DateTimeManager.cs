using System;

namespace Common
{
    /// <summary>
    /// Manage operations for datetime.
    /// </summary>
    public class DateTimeManager
    {
        /// <summary>
        /// Get canonical time.
        /// </summary>
        /// <returns>Canonical time.</returns>
        public static string GetCanonicalTime()
        {
            // ISO 8601
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// Get current time string.
        /// </summary>
        /// <returns>Current time string.</returns>
        public static string GetCurrentTime()
        {
            // Local time with no zone marker, unlike GetCanonicalTime, which is UTC; do not mix
            // the two formats.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
