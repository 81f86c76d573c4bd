// Stand-in for the transfer server: carries out each packet of the agent's NetworkDLL link on disk
// image files in its folder (one per destination disk, named by its serial) and answers one
// reply packet, sub-command None on success and SUB_CMD_FAIL with the reason otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Common.TransmitCenter;

namespace Cloud
{
    public class DestinationPartition
    {
        public long offset;
        public long length;
        public uint type;
        public uint boot;
        public string volume;
    }

    public class DestinationDisk
    {
        public string path;
        public long size;
        public uint style;
        public List<DestinationPartition> partitions = new List<DestinationPartition>();
    }

    public class TransferServer
    {
        /// <summary>
        /// The packet header: SendDataCmdItem, Pack 1, with a 64-bit p_data.
        /// </summary>
        public const int HEADER_SIZE = 110;
        private const uint EXTENDED = 15;
        private const uint MSR = 2;

        private readonly Settings m_settings;
        private readonly Func<string, ulong?> m_diskSize;
        private TcpListener m_listener;
        public readonly Dictionary<string, DestinationDisk> Disks = new Dictionary<string, DestinationDisk>();
        public readonly List<string> Log = new List<string>();

        public TransferServer(Settings settings, Func<string, ulong?> diskSize)
        {
            m_settings = settings;
            m_diskSize = diskSize;
        }

        public void Start()
        {
            Directory.CreateDirectory(m_settings.folder);
            m_listener = new TcpListener(IPAddress.Parse(m_settings.address), m_settings.transfer_port);
            m_listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = m_listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int got = 0, r; got < buffer.Length; got += r)
            {
                if ((r = stream.Read(buffer, got, buffer.Length - got)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[HEADER_SIZE];
                try
                {
                    while (ReadExactly(stream, header))
                    {
                        byte[] data = new byte[BitConverter.ToUInt32(header, 98)];
                        if (!ReadExactly(stream, data))
                        {
                            break;
                        }
                        string result;
                        bool ok;
                        lock (Disks)
                        {
                            ok = Carry(header, data, out result);
                        }
                        byte[] reply = new byte[HEADER_SIZE];
                        BitConverter.GetBytes((uint)HEADER_SIZE).CopyTo(reply, 0);
                        reply[4] = (byte)TransmitCommand.DataCopy;
                        reply[5] = (byte)(ok ? TransmitSubCommand.None : TransmitSubCommand.SUB_CMD_FAIL);
                        byte[] text = Encoding.ASCII.GetBytes(result);
                        Array.Copy(text, 0, reply, 6, Math.Min(text.Length, 63));
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static string Text(byte[] bytes, int at, int length)
        {
            return Encoding.ASCII.GetString(bytes, at, length).Split('\0')[0];
        }

        private DestinationPartition FindVolume(string volume)
        {
            return Disks.Values.SelectMany(d => d.partitions).FirstOrDefault(p => p.volume != null && p.volume == volume);
        }

        private bool Fail(string reason, out string result)
        {
            result = reason;
            Log.Add("failed: " + reason);
            Console.WriteLine("transfer server: {0}", reason);
            return false;
        }

        private bool Carry(byte[] header, byte[] data, out string result)
        {
            TransmitSubCommand command = (TransmitSubCommand)header[5];
            string objId = Text(header, 6, 64);
            long offset = (long)BitConverter.ToUInt64(header, 70);
            long length = (long)BitConverter.ToUInt64(header, 78);
            uint style = BitConverter.ToUInt32(header, 86);
            uint type = BitConverter.ToUInt32(header, 90);
            uint boot = BitConverter.ToUInt32(header, 94);
            result = string.Empty;
            DestinationDisk disk;
            DestinationPartition partition;
            switch (command)
            {
                case TransmitSubCommand.INIT_DEST_DISK:
                    ulong? size = m_diskSize(objId);
                    if (size == null)
                    {
                        return Fail("unknown disk " + objId, out result);
                    }
                    disk = new DestinationDisk { path = Path.Combine(m_settings.folder, objId + ".img"), size = (long)size, style = style };
                    using (FileStream image = new FileStream(disk.path, FileMode.Create))
                    {
                        image.SetLength(disk.size);
                    }
                    Disks[objId] = disk;
                    Log.Add(string.Format("INIT_DEST_DISK {0} style {1} size {2}", objId, style, disk.size));
                    return true;
                case TransmitSubCommand.CREATE_DEST_PARTITION:
                    if (!Disks.TryGetValue(objId, out disk))
                    {
                        return Fail("unknown disk " + objId, out result);
                    }
                    partition = new DestinationPartition { offset = offset, length = length, type = type, boot = boot };
                    if (offset + length > disk.size)
                    {
                        return Fail(string.Format("partition at {0} of {1} bytes passes the end of disk {2}", offset, length, objId), out result);
                    }
                    // A logical drive lies inside the extended partition; any other overlap fails.
                    if (disk.partitions.Any(p => p.offset < offset + length && offset < p.offset + p.length
                        && !(p.type == EXTENDED && type != EXTENDED && offset >= p.offset && offset + length <= p.offset + p.length)))
                    {
                        return Fail(string.Format("partition at {0} of {1} bytes overlaps another on disk {2}", offset, length, objId), out result);
                    }
                    if (type != EXTENDED && type != MSR)
                    {
                        partition.volume = @"\\?\Volume{" + Guid.NewGuid() + @"}\";
                        result = partition.volume;
                    }
                    disk.partitions.Add(partition);
                    Log.Add(string.Format("CREATE_DEST_PARTITION {0} offset {1} length {2} type {3} boot {4} {5}", objId, offset, length, type, boot, partition.volume));
                    return true;
                case TransmitSubCommand.VolumeBegin:
                case TransmitSubCommand.VolumeData:
                    partition = FindVolume(objId);
                    if (partition == null)
                    {
                        return Fail("unknown volume " + objId, out result);
                    }
                    if (command == TransmitSubCommand.VolumeBegin)
                    {
                        Log.Add("VolumeBegin " + objId);
                        return true;
                    }
                    if (offset + data.Length > partition.length)
                    {
                        return Fail(string.Format("write at {0} of {1} bytes passes the end of volume {2}", offset, data.Length, objId), out result);
                    }
                    disk = Disks.Values.First(d => d.partitions.Contains(partition));
                    using (FileStream image = new FileStream(disk.path, FileMode.Open))
                    {
                        image.Seek(partition.offset + offset, SeekOrigin.Begin);
                        image.Write(data, 0, data.Length);
                    }
                    return true;
                case TransmitSubCommand.VolumeEnd:
                    Log.Add("VolumeEnd");
                    return true;
                case TransmitSubCommand.BOOT_REPAIR:
                    string system = Text(data, 0, data.Length);
                    if (FindVolume(objId) == null || (system.Length > 0 && FindVolume(system) == null))
                    {
                        return Fail(string.Format("unknown boot volume {0} or system volume {1}", objId, system), out result);
                    }
                    Log.Add(string.Format("BOOT_REPAIR boot {0} system {1} generate system volume {2}", objId, system, offset));
                    return true;
                case TransmitSubCommand.SYSTEM_CONFIG:
                    string mounted = Text(data, 0, data.Length);
                    string unknown = mounted.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Split(',').Last())
                        .Concat(objId.Length > 0 ? new[] { objId } : new string[0]).FirstOrDefault(v => FindVolume(v) == null);
                    if (unknown != null)
                    {
                        return Fail("unknown volume " + unknown, out result);
                    }
                    Log.Add(string.Format("SYSTEM_CONFIG driver volume {0} os {1} install agent {2} set ntp {3} mounted devices {4}", objId, offset, length, style, mounted));
                    return true;
            }
            return Fail("unknown command " + command, out result);
        }
    }
}
