using System;
using System.IO;
using System.Windows.Forms;
using Common;
using log4net.Config;

namespace windows_migration_center_agent
{
    static class Program
    {
        /// <summary>
        /// Configures logging from log4net.config beside the executable, which writes to the Log
        /// folder there, then runs the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            XmlConfigurator.Configure(new FileInfo(Path.Combine(PathManager.GetCurrentPath(), "log4net.config")));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
