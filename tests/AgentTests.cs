using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Cloud;
using Common.State;
using BaiduBCE.Model;
using DiskUtility.DiskManager;
using DiskUtility.Win32;
using windows_migration_center_agent;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The migration through Agent as the window joins it, over the stand-ins.
    /// </summary>
    [Collection("cloud")]
    public class AgentTests
    {
        private readonly CloudService m_cloud;
        private readonly List<string> m_texts = new List<string>();
        /// <summary>
        /// The last value the agent passed to its button callback; tests wait for it to turn true
        /// as the sign that a run has ended.
        /// </summary>
        private bool m_button;
        /// <summary>
        /// Id of the source registered by the latest Run, or null when that run registered none.
        /// </summary>
        private string m_source;

        /// <summary>
        /// The fixture's CloudService is shared by every test in the "cloud" collection, so its
        /// Sources, Tasks and transfer Log keep the entries of earlier tests.
        /// </summary>
        public AgentTests(CloudFixture fixture)
        {
            m_cloud = fixture.Cloud;
        }

        /// <summary>
        /// Runs the posted callbacks at once, as the window's context runs them on its thread.
        /// </summary>
        private class PostAtOnce : SynchronizationContext
        {
            /// <summary>
            /// Callbacks can come from several agent threads; the lock makes them run one at a
            /// time, as they would on the window's single thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                lock (this)
                {
                    d(state);
                }
            }
        }

        /// <summary>
        /// Lines are joined with "\n", so a test can match a sequence of consecutive messages as
        /// one string.
        /// </summary>
        private string Text
        {
            get { lock (m_texts) { return string.Join("\n", m_texts); } }
        }

        /// <summary>
        /// DiskManager and StateManager are singletons shared with the agent in this process, so
        /// tests read the agent's own disk list and state.
        /// </summary>
        private DiskManager Disks
        {
            get { return DiskManager.GetInstance(); }
        }

        private static StateManager State
        {
            get { return StateManager.GetInstance(); }
        }

        /// <summary>
        /// The newest task of the current source; Enumerable.Last throws InvalidOperationException
        /// if that source has no task yet.
        /// </summary>
        private CloudTask Task
        {
            get { lock (m_cloud.Tasks) { return m_cloud.Tasks.Last(t => t.source == m_source); } }
        }

        /// <summary>
        /// diskMiB and fillMiB go into the Machine.Make string together with the style, for example
        /// "mbr 512 320" for PauseDuringTheCopy.
        /// </summary>
        private void Run(string style, int diskMiB = 96, int fillMiB = 0, bool installAgent = false)
        {
            Machine.Make(style + " " + diskMiB + " " + fillMiB);
            // Counting sources before the run lets a run that never registers, such as the
            // dynamic-disk case, leave m_source null instead of taking an older test's source.
            int sources = m_cloud.Sources.Count;
            Agent agent = new Agent(new PostAtOnce(), text => { lock (m_texts) { m_texts.Add((string)text); } }, enabled => m_button = (bool)enabled);
            agent.SetInstallBcmAgent(installAgent);
            agent.Run();
            m_source = m_cloud.Sources.Count > sources ? m_cloud.Sources.Keys.Last() : null;
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the time runs out; the final assert
        /// evaluates the condition once more, so a condition with side effects runs one extra time.
        /// </summary>
        private static void Until(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// For create the argument is the source id, for every other command the id of the source's
        /// newest task; "0=50000000" thus becomes "create &lt;source&gt; 0=50000000", which the
        /// cloud stub applies to "Disk 0".
        /// </summary>
        private void Execute(string command, string sizes = "")
        {
            m_cloud.Execute(command + " " + (command == "create" ? m_source : Task.id) + " " + sizes);
        }

        /// <summary>
        /// Ends the run with the task deleted, so that the heartbeat thread stops.
        /// </summary>
        private void Delete()
        {
            // Deleting sets the task's exit flag, which the next heartbeat answer carries to the
            // agent; the wait ends once the agent enables the button again.
            Execute("delete");
            Until(() => m_button);
        }

        /// <summary>
        /// The transfer server keys its disks by the volume_id the cloud gave each task disk, and
        /// lists their partitions in the order the agent created them, so the tests' expected
        /// arrays follow creation order.
        /// </summary>
        private List<DestinationPartition> Partitions(int disk)
        {
            return m_cloud.Transfer.Disks[Task.disks[disk].volume_id].partitions;
        }

        /// <summary>
        /// Start of the first extent of the source volume with that friendly name, the offset that
        /// a destination partition must match or be shifted from.
        /// </summary>
        private long SourceOffset(string friendlyName)
        {
            return Disks.volumeList.First(v => v.VolumeFriendlyName == friendlyName).VolumeDiskExtents.Extents[0].StartingOffset;
        }

        [Fact]
        public void RunRegistersTheMachineAndWaitsForATask()
        {
            Run("mbr");
            Assert.Contains("等待服务器命令，请前往控制台创建迁移任务...", Text);
            Assert.Equal(4, m_cloud.Sources[m_source].source_config.device_info.Sum(d => d.partition_info.Count));
            // Waits with no task created, to show that the agent does not start a migration on its
            // own.
            Thread.Sleep(2500);
            Assert.DoesNotContain("接收到服务器命令", Text);
            Assert.False(m_button);

            Execute("create");
            Until(() => Text.Contains("接收到服务器命令，开始迁移任务..."));
            Delete();
        }

        [Fact]
        public void RunStopsOnADynamicSystemDisk()
        {
            Run("dynamic");
            Assert.Contains("系统盘为动态盘，暂不支持迁移，请使用镜像导入的方式进行迁移。", Text);
            Assert.True(m_button);
            Assert.Null(m_source);
        }

        [Fact]
        public void MountKeepsTheOffsetsOfAnMbrSystemDisk()
        {
            Run("mbr");
            Execute("create");
            Until(() => Text.Contains("创建分区成功！"));
            PARTITION_INFORMATION_EX extended;
            Disks.GetDiskByNumber(0).GetExtendedPartition(out extended);
            // The extended partition is created first at the source's extended offset, then each
            // source volume at its own source offset.
            Assert.Equal(new[] { extended.StartingOffset, SourceOffset("System Reserved"), SourceOffset("C:\\"), SourceOffset("E:\\") },
                Partitions(0).Select(p => p.offset));
            // 15 is the extended type that TransferServer checks for; only System Reserved keeps
            // the boot flag.
            Assert.Equal(new uint[] { 15, 7, 7, 7 }, Partitions(0).Select(p => p.type));
            Assert.Equal(new uint[] { 0, 1, 0, 0 }, Partitions(0).Select(p => p.boot));
            Delete();
        }

        [Fact]
        public void MountMovesAnMbrDiskOver2TiBToGptWithAnMsrPartition()
        {
            Run("mbr");
            // 3298534883328 bytes is 3 TiB, past what MBR can address, so the destination becomes
            // GPT (style 1, PARTITION_STYLE_GPT); the MSR partition (type 2) takes 134217728 bytes
            // (128 MiB) at 1 MiB, and every source partition moves by 135266304 = 128 MiB + 1 MiB.
            Execute("create", "0=3298534883328");
            Until(() => Text.Contains("创建分区成功！"));
            Assert.Equal(1u, m_cloud.Transfer.Disks[Task.disks[0].volume_id].style);
            Assert.Equal(new[] { 1L << 20, SourceOffset("System Reserved") + 135266304, SourceOffset("C:\\") + 135266304, SourceOffset("E:\\") + 135266304 },
                Partitions(0).Select(p => p.offset));
            Assert.Equal(new uint[] { 2, 3, 3, 3 }, Partitions(0).Select(p => p.type));
            Assert.Equal(134217728, Partitions(0)[0].length);
            Delete();
        }

        [Fact]
        public void MountPacksAGptSystemDiskIntoMbrWithAnExtendedPartition()
        {
            Run("gpt");
            Execute("create");
            Until(() => Text.Contains("创建分区成功！"));
            List<DestinationPartition> partitions = Partitions(0);
            // Style 0 is PARTITION_STYLE_MBR.
            Assert.Equal(0u, m_cloud.Transfer.Disks[Task.disks[0].volume_id].style);
            // EFI, C: and F: follow each other from 1 MiB; G: is a logical drive 1 MiB into the
            // extended partition that starts where F: ends and runs to 1 MiB before the disk's end.
            long[] lengths = { 34 << 20, 20 << 20, 8 << 20, 8 << 20 };
            // With these lengths the extended partition starts at 1 + 34 + 20 + 8 = 63 MiB, G:
            // sits at 64 MiB, and the extended length is 96 - 63 - 1 = 32 MiB on the default 96
            // MiB disk.
            long extendedStart = (1 << 20) + lengths[0] + lengths[1] + lengths[2];
            Assert.Equal(new[] { extendedStart, 1 << 20, (1 << 20) + lengths[0], (1 << 20) + lengths[0] + lengths[1], extendedStart + (1 << 20) },
                partitions.Select(p => p.offset));
            Assert.Equal((96L << 20) - extendedStart - (1 << 20), partitions[0].length);
            Assert.Equal(new uint[] { 15, 7, 7, 7, 7 }, partitions.Select(p => p.type));
            // The second entry is the former EFI partition at 1 MiB, which becomes the one
            // partition marked boot.
            Assert.Equal(new uint[] { 0, 1, 0, 0, 0 }, partitions.Select(p => p.boot));
            Delete();
        }

        /// <summary>
        /// The bytes of the NTFS clusters of each task volume, source and destination.
        /// </summary>
        private void AssertVolumesCopied()
        {
            // Volumes without NTFS are skipped, because the compared length comes from the NTFS
            // boot sector.
            foreach (Partition partition in Task.disks.SelectMany(d => d.partitions))
            {
                Volume volume = Disks.GetVolume(partition.partition);
                if (volume.FileSystemName != "NTFS")
                {
                    continue;
                }
                // The source side is read straight from the machine's disk<N>.img file at the
                // volume's first extent.
                ImageRange source = new ImageRange(Path.Combine(Environment.GetEnvironmentVariable("AGENT_MACHINE"), "disk" + volume.VolumeDiskExtents.Extents[0].DiskNumber + ".img"),
                    volume.VolumeDiskExtents.Extents[0].StartingOffset);
                // State.DestVolume maps a source volume path to the volume name the transfer
                // server generated for its destination partition on CREATE_DEST_PARTITION.
                DestinationPartition destination = m_cloud.Transfer.Disks.Values.SelectMany(d => d.partitions).First(p => p.volume == State.DestVolume[volume.VolumePathName]);
                string image = m_cloud.Transfer.Disks.Values.First(d => d.partitions.Contains(destination)).path;
                byte[] boot = source.Read(0, 512);
                // NTFS boot sector fields: total sectors at byte 40 and sectors per cluster at
                // byte 13, with 512-byte sectors assumed; 65535 sectors at 8 per cluster round
                // down to 65528 sectors, 33550336 bytes.
                long length = BitConverter.ToInt64(boot, 40) / boot[13] * boot[13] * 512;
                // Compared by hash: xunit's element-wise compare of hundreds of MiB takes minutes.
                Assert.Equal(Hash(source.Read(0, length)), Hash(new ImageRange(image, destination.offset).Read(0, length)));
            }
        }

        private static string Hash(byte[] bytes)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(bytes));
            }
        }

        private class ImageRange
        {
            private readonly string m_path;
            private readonly long m_offset;

            public ImageRange(string path, long offset)
            {
                m_path = path;
                m_offset = offset;
            }

            /// <summary>
            /// The length becomes an int buffer index, so one read must stay under 2 GiB.
            /// </summary>
            public byte[] Read(long at, long length)
            {
                using (FileStream file = File.OpenRead(m_path))
                {
                    byte[] bytes = new byte[length];
                    file.Seek(m_offset + at, SeekOrigin.Begin);
                    for (int got = 0, r; got < length; got += r)
                    {
                        // FileStream.Read may return fewer bytes than asked, hence the loop until
                        // the buffer is full.
                        r = file.Read(bytes, got, (int)length - got);
                    }
                    return bytes;
                }
            }
        }

        [Fact]
        public void SyncCopiesEveryNtfsVolumeAndDeletesItsShadow()
        {
            Run("mbr");
            Execute("create");
            // Each distinct sync progress value seen while waiting, in the order seen.
            List<double> progress = new List<double>();
            Until(() =>
            {
                SubTask sync = Task.sub_task.FirstOrDefault(s => s.name == "sync");
                if (sync != null && (progress.Count == 0 || progress.Last() != sync.progress))
                {
                    progress.Add(sync.progress);
                }
                return m_button;
            });
            Assert.Equal(TaskStatus.SUCCESS, State.TaskCurrentStatus);
            Assert.Equal(1.0, progress.Last());
            // Progress must never go down: the list equals its own sorted copy.
            Assert.Equal(progress.OrderBy(p => p), progress);
            AssertVolumesCopied();
            // The machine's shadows folder must be empty once the run has ended.
            Assert.Empty(Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("AGENT_MACHINE"), "shadows")));
        }
    
        /// <summary>
        /// Pauses the task once the copy of C:, which holds 320 MiB of data, is under way, and
        /// waits until the copy has stopped.
        /// </summary>
        private void PauseDuringTheCopy()
        {
            // A 512 MiB disk with 320 MiB of data makes the copy of C: last long enough to be
            // caught and paused.
            Run("mbr", 512, 320);
            Execute("create");
            string systemVolume = Disks.BootVolumePathName;
            // The copy has begun once the state names the boot volume as source with a nonzero
            // offset.
            Until(() => State.SourceVolume == systemVolume && State.PartitionOffset > 0);
            Execute("pause");
            Until(() => Text.Contains("迁移任务暂停！"));
            // The pause message can come before copying has stopped; the offset is sampled every
            // 1.5 s until two samples agree.
            long offset;
            do
            {
                offset = State.PartitionOffset;
                Thread.Sleep(1500);
            }
            while (offset != State.PartitionOffset);
        }

        [Fact]
        public void StartResumesAPausedCopyWhereItStopped()
        {
            PauseDuringTheCopy();
            // state.json is what the agent persisted at the pause; status, volume, offset and VSS
            // name must all be saved for the resume.
            StateInfo saved = StateInfo.ToObject(File.ReadAllText(Path.Combine(Common.PathManager.GetCurrentPath(), "state.json")));
            Assert.Equal(TaskStatus.PAUSE, saved.TaskCurrentStatus);
            Assert.Equal(Disks.BootVolumePathName, saved.SourceVolume);
            Assert.NotEqual(0, saved.PartitionOffset);
            Assert.NotEmpty(saved.VSSName);

            Execute("start");
            Until(() => m_button);
            Assert.Equal(TaskStatus.SUCCESS, State.TaskCurrentStatus);
            // Exactly one INIT_DEST_DISK for this task's disk shows that the resume went on with
            // the existing destination; the volume_id is unique to the task, so older tests' log
            // lines do not count.
            Assert.Single(m_cloud.Transfer.Log, l => l.StartsWith("INIT_DEST_DISK " + Task.disks[0].volume_id));
            AssertVolumesCopied();
        }

        [Fact]
        public void ANewTaskWhilePausedStartsOverAtPrepare()
        {
            PauseDuringTheCopy();
            Execute("create");
            // The paused run must report the new task, restart, and get as far as the data
            // migration message again.
            Until(() => Text.Contains("迁移任务暂停！\n检测到新的迁移任务，重新开始迁移...\n接收到服务器命令，开始迁移任务...") && Text.EndsWith("开始磁盘数据迁移..."));
            // The new task's disk is initialized afresh and the state switches to the new task id.
            Assert.Contains(m_cloud.Transfer.Log, l => l.StartsWith("INIT_DEST_DISK " + Task.disks[0].volume_id));
            Assert.Equal(Task.id, State.TaskId);
            Delete();
        }

        [Fact]
        public void BootRepairsTheBootVolumeAndConfiguresTheSystem()
        {
            Run("mbr", installAgent: true);
            Execute("create");
            Until(() => m_button);
            Assert.Equal(TaskStatus.SUCCESS, State.TaskCurrentStatus);
            string boot = State.DestVolume[Disks.BootVolumePathName];
            // "generate system volume 0" is the offset field of the BOOT_REPAIR packet as the
            // transfer server logs it.
            Assert.Contains(string.Format("BOOT_REPAIR boot {0} system {1} generate system volume 0", boot, State.DestVolume[Disks.SystemVolumePathName]), m_cloud.Transfer.Log);
            string config = m_cloud.Transfer.Log.Last(l => l.StartsWith("SYSTEM_CONFIG"));
            // The log maps objId, offset, length and style to driver volume, os, install agent and
            // set ntp; "install agent 1" follows from SetInstallBcmAgent(true) and the empty
            // driver volume from an empty objId.
            Assert.StartsWith("SYSTEM_CONFIG driver volume  os 2019 install agent 1 set ntp 0 mounted devices ", config);
            // Mounted devices arrive as "name,volume;" entries, and C: must point at the
            // destination of the boot volume.
            Assert.Contains("\\DosDevices\\C:," + boot + ";", config);
        }

        [Fact]
        public void ADeletedTaskEndsTheRunAsError()
        {
            Run("mbr");
            Execute("create");
            Until(() => Text.Contains("开始磁盘数据迁移..."));
            Delete();
            // A task deleted in the middle of the copy ends the run as an error, not as a success.
            Assert.EndsWith("检测到控制台迁移任务为错误状态,迁移任务失败！", Text);
            Assert.Equal(TaskStatus.ERROR, State.TaskCurrentStatus);
        }

        [Fact]
        public void ADestinationTooSmallFailsTheMountAndStopsTheTask()
        {
            Run("mbr");
            // 50000000 bytes is well under the default 96 MiB of Run, so the destination cannot
            // hold the source layout.
            Execute("create", "0=50000000");
            // The cloud stub clears started when a heartbeat reports status "error" for a started
            // task; up to 120 s is allowed for that.
            Until(() => !Task.started, 120);
            Assert.Contains("磁盘初始化失败！", Text);
            Assert.Equal("error", Task.status);
            // The button stays disabled: a failed mount does not end the run, so Delete is still
            // needed.
            Assert.False(m_button);
            Delete();
        }
    }
}
