/*
 * Builds a sample machine by running make-machine.sh under bash from the solution root, then sets
 * AGENT_MACHINE to its directory so the code under test reads that machine. Root is found once by
 * walking up from the base directory to the solution file.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Makes a sample source machine with stubs/make-machine.sh and points the Windows-host
    /// stand-in at it.
    /// </summary>
    public static class Machine
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "MigrationAgent.sln")))
            {
                // TrimEnd('/') makes GetDirectoryName step up a level instead of only dropping a
                // trailing slash.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        public static string Make(string style)
        {
            // One machine at a time: the previous test's machine goes.
            string root = Path.Combine(Path.GetTempPath(), "agent-test-machines");
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
            // The directory is the style's first word, a dash and 8 hex digits of a new GUID.
            string dir = Path.Combine(root, style.Split(' ')[0] + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Process process = Process.Start(new ProcessStartInfo("bash", string.Format("{0}/stubs/make-machine.sh {1} {2}", Root, dir, style)) { UseShellExecute = false });
            process.WaitForExit();
            // A nonzero exit throws, so no test runs against a half-made machine.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException("make-machine.sh failed");
            }
            Environment.SetEnvironmentVariable("AGENT_MACHINE", dir);
            return dir;
        }
    }
}
