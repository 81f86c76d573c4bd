using System.IO;

namespace Common
{
    /// <summary>
    /// Manage operations for files.
    /// </summary>
    public class FileManager
    {
        /// <summary>
        /// Read a file to string.
        /// </summary>
        /// <param name="filename">File name.</param>
        /// <returns></returns>
        public static string Read(string filename)
        {
            // A missing file gives an empty string, not an exception, so callers must treat empty
            // as "nothing saved".
            if (!File.Exists(filename))
            {
                return string.Empty;
            }

            using (StreamReader reader = new StreamReader(filename))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Write a string to a file.
        /// </summary>
        /// <param name="filename">File name.</param>
        /// <param name="content">File content to write.</param>
        public static void Write(string filename, string content)
        {
            // Creates or truncates the file and writes UTF-8 without a byte order mark, replacing
            // all previous content.
            using (StreamWriter writer = new StreamWriter(filename))
            {
                writer.Write(content);
            }
        }
    }
}
