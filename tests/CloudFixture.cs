/*
 * Starts one CloudService on two free loopback ports, writes the agent's user config so the agent
 * talks to it, and stops it after the collection's tests. The assembly attribute turns off
 * parallel test runs, since all tests share the config file, the TRANSFER_PORT and AGENT_MACHINE
 * variables and the machine directory.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BaiduBCE.Const;
using BaiduBCE.Model;
using Cloud;
using Common;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One cloud stand-in for all tests, on free ports of 127.0.0.1; the agent's user config and
    /// the transfer port point at it.
    /// </summary>
    public class CloudFixture : IDisposable
    {
        public readonly Settings Settings;
        public readonly CloudService Cloud;

        public CloudFixture()
        {
            Settings = new Settings { ak = "test-ak", sk = "test-sk", http_port = FreePort(), transfer_port = FreePort(),
                folder = Path.Combine(Path.GetTempPath(), "agent-test-transfer") };
            Cloud = new CloudService(Settings);
            Cloud.Start();
            WriteUserConfig(Settings.sk);
            Environment.SetEnvironmentVariable("TRANSFER_PORT", Settings.transfer_port.ToString());
            // The agent keeps its bitmap files in the Log folder beside the executable.
            Directory.CreateDirectory(Path.Combine(PathManager.GetCurrentPath(), "Log"));
        }

        /// <summary>
        /// Port 0 means the service's own http port; another value, such as 1, points the agent at
        /// a port nobody listens on.
        /// </summary>
        public void WriteUserConfig(string sk, int port = 0)
        {
            UserConfig config = new UserConfig { host = "http://127.0.0.1", port = (port == 0 ? Settings.http_port : port).ToString(), ak = Settings.ak, sk = sk,
                region = "local", agent_version = "0.1.0", url_version = "v1" };
            File.WriteAllText(Path.Combine(PathManager.GetCurrentPath(), BceConfig.USER_CONFIGURE_FILE_NAME), JsonConvert.SerializeObject(config));
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is read and released at
            // once so the service can take it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Cloud.Stop();
            // The recursive delete removes the transfer folder with everything written into it.
            Directory.Delete(Settings.folder, true);
        }
    }

    [CollectionDefinition("cloud")]
    public class CloudCollection : ICollectionFixture<CloudFixture>
    {
    }
}
