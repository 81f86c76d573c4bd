using System;
using System.Windows.Forms;

namespace Common
{
    /// <summary>
    /// Manage path operations.
    /// </summary>
    public class PathManager
    {
        /// <summary>
        /// Get current user path.
        /// </summary>
        public static string GetCurrentUserPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }


        /// <summary>
        /// Get app.exe path.
        /// </summary>
        public static string GetCurrentPath()
        {
            string path = Application.ExecutablePath;
            // Cuts at the last directory separator, so "C:\agent\app.exe" gives "C:\agent" with no
            // trailing separator.
            int index = path.LastIndexOf(System.IO.Path.DirectorySeparatorChar);

            path = path.Substring(0, index);
            return path;
        }

        /// <summary>
        /// Get the Program Files path.
        /// </summary>
        public static string GetProgramFilesPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }
    }
}
