/*
 * Runs the agent's register, heartbeat and task-detail calls end to end against the shared
 * CloudService. It builds a GPT machine, scans it with DiskManager, registers it, then reads back
 * from Cloud.Sources what the agent posted and checks its disk and partition entries. It then has
 * the service create a task, which the next heartbeat reports and GetTaskDetail fetches. Last it
 * points the agent at a wrong sk and at a closed port, and restores the logging and the config in
 * finally so later tests in the collection see the working setup.
 */
using System.Linq;
using System.Net;
using BaiduBCE.Model;
using DiskUtility.DiskManager;
using windows_migration_center_agent.CommunicationLayer;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joining the "cloud" collection hands this class the one CloudFixture shared by the
    /// collection's tests, through the constructor.
    /// </summary>
    [Collection("cloud")]
    public class ClientTests
    {
        private readonly CloudFixture m_fixture;

        public ClientTests(CloudFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void RegisterSendsTheScannedDisksThenHeartBeatAndTaskDetailAnswer()
        {
            Machine.Make("gpt");
            DiskManager manager = new DiskManager();
            manager.InitDiskLayout();
            BceComm comm = new BceComm();
            RegisterResponseModel registered = comm.Register(manager);
            Assert.True(registered.success);

            // Sources is keyed by the id the service returned, so this is the model the agent
            // sent.
            RegisterModel sent = m_fixture.Cloud.Sources[registered.migration_source_id];
            Assert.Equal("UEFI", sent.source_config.start_mode);
            Assert.Equal("Windows Server 2019", sent.os_info);
            DeviceInfo system = sent.source_config.device_info[0];
            Assert.Equal(new[] { "Disk 0", "GPT", "basic" }, new[] { system.device, system.device_style, system.device_type });
            Assert.False(system.change_option);
            // The system disk is fixed, while the second disk may be changed.
            Assert.True(sent.source_config.device_info[1].change_option);
            // EFI (system), C: (boot), F:, G: and an unformatted partition, in on-disk order.
            Assert.Equal(new[] { "FAT32", "NTFS", "NTFS", "NTFS", "" }, system.partition_info.Select(p => p.file_system));
            Assert.Equal(new[] { true, true, true, true, false }, system.partition_info.Select(p => p.default_option));
            // Only F: and G: may be changed; the EFI and boot partitions are fixed.
            Assert.Equal(new[] { false, false, true, true, false }, system.partition_info.Select(p => p.change_option));
            Assert.Equal("/", system.partition_info[0].mount_point);
            // Comparing with the list sorted by part_offset checks that the partitions already
            // come in offset order.
            Assert.Equal(system.partition_info.OrderBy(p => p.part_offset), system.partition_info);

            // The "create <id>" command makes a task for this source, so the next heartbeat
            // carries task metadata.
            m_fixture.Cloud.Execute("create " + registered.migration_source_id);
            HeartBeatResponseModel answer = comm.HeartBeat(new HeartBeatModel { migration_source_id = registered.migration_source_id });
            Assert.True(answer.task_metadata.started);
            TaskDetailResponseModel detail = comm.GetTaskDetail(answer.task_metadata.id);
            // The first destination volume lists the first four partitions, the formatted ones,
            // and leaves out the unformatted one.
            Assert.Equal(system.partition_info.Take(4).Select(p => p.partition), detail.task.desVolumeInfo[0].partitions.Select(p => p.partition));
            Assert.Null(comm.GetTaskDetail("no-such-task"));

            MemoryAppender log = new MemoryAppender();
            // The memory appender lets the test read the logged events.
            BasicConfigurator.Configure(log);
            try
            {
                m_fixture.WriteUserConfig("wrong-sk");
                // A secret key the service does not expect makes registration report failure.
                Assert.False(new BceComm().Register(manager).success);
                // With no service on the port, the refused connection is logged.
                m_fixture.WriteUserConfig(m_fixture.Settings.sk, 1);
                Assert.False(new BceComm().Register(manager).success);
                // A WebException without a Response means no HTTP answer came back, which tells
                // the refused connection apart from the rejected key.
                Assert.Contains(log.GetEvents(), e => e.ExceptionObject is WebException && ((WebException)e.ExceptionObject).Response == null);
            }
            finally
            {
                LogManager.ResetConfiguration();
                // Rewriting the config with the right sk and port undoes both changes, even when
                // an assertion failed.
                m_fixture.WriteUserConfig(m_fixture.Settings.sk);
            }
        }
    }
}
