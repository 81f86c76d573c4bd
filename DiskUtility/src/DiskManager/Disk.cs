using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DiskUtility.Win32;

namespace DiskUtility.DiskManager
{
    /// <summary>
    /// One fixed disk and its partition layout, read once when it is created.
    /// </summary>
    public class Disk : Base
    {
        private static readonly Guid EFI_PARTITION_GUID = new Guid("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");
        private static readonly Guid MSR_PARTITION_GUID = new Guid("E3C9E316-0B5C-4DB8-817D-F92DF00215AE");
        private static readonly Guid LDM_METADATA_PARTITION_GUID = new Guid("5808C8AA-7E8F-42E0-85D2-E1E90434CFB3");
        private static readonly Guid LDM_DATA_PARTITION_GUID = new Guid("AF9B60A0-1431-4F62-BC68-3311714A69AD");
        private const byte PARTITION_EXTENDED = 0x05;
        private const byte PARTITION_LDM = 0x42;

        private List<PARTITION_INFORMATION_EX> m_partitions = new List<PARTITION_INFORMATION_EX>();

        public int diskNumber { get; private set; }
        public long diskSize { get; private set; }
        public uint sectorSize { get; private set; }
        public PARTITION_STYLE partitionStyle { get; private set; }
        public UInt32 diskSignature { get; private set; }
        public bool IsDynamic { get; private set; }

        /// <summary>
        /// Base takes the handle and closes it on Dispose. bytesPerSector becomes sectorSize, the
        /// unit used for sector reads and sector-to-byte conversions.
        /// </summary>
        public Disk(SafeFileHandle handle, int number, long size, uint bytesPerSector) : base(handle)
        {
            diskNumber = number;
            diskSize = size;
            sectorSize = bytesPerSector;
            // RAW stays when the layout query fails. The disk then lists no partitions and
            // IsDynamic stays false.
            partitionStyle = PARTITION_STYLE.PARTITION_STYLE_RAW;

            byte[] layout = DiskControl.GetDriveLayout(handle);
            if (layout == null)
            {
                return;
            }
            // Pinned so the address stays fixed while PtrToStructure reads the header and the
            // entries.
            GCHandle pinned = GCHandle.Alloc(layout, GCHandleType.Pinned);
            IntPtr buffer = pinned.AddrOfPinnedObject();
            DRIVE_LAYOUT_INFORMATION_EX header = (DRIVE_LAYOUT_INFORMATION_EX)Marshal.PtrToStructure(buffer, typeof(DRIVE_LAYOUT_INFORMATION_EX));
            partitionStyle = header.PartitionStyle;
            // diskSignature has meaning only on MBR disks, and GetDiskBySignature compares it only
            // for that style.
            diskSignature = header.Mbr.Signature;
            // The 48-byte header is followed by 144-byte PARTITION_INFORMATION_EX entries.
            for (int i = 0; i < header.PartitionCount; i++)
            {
                // Entry i starts at 48 + 144 * i, so entry 2 starts at byte 336.
                PARTITION_INFORMATION_EX info = (PARTITION_INFORMATION_EX)Marshal.PtrToStructure(IntPtr.Add(buffer, 48 + 144 * i), typeof(PARTITION_INFORMATION_EX));
                m_partitions.Add(info);
                // A disk with any LDM partition is dynamic.
                if (partitionStyle == PARTITION_STYLE.PARTITION_STYLE_MBR ? info.Mbr.PartitionType == PARTITION_LDM
                    : info.Gpt.PartitionType == LDM_METADATA_PARTITION_GUID || info.Gpt.PartitionType == LDM_DATA_PARTITION_GUID)
                {
                    IsDynamic = true;
                }
            }
            pinned.Free();
        }

        public bool GetEFIPartition(out PARTITION_INFORMATION_EX info)
        {
            // The style test is inside the predicate, so on an MBR disk this always returns false.
            return Find(p => partitionStyle == PARTITION_STYLE.PARTITION_STYLE_GPT && p.Gpt.PartitionType == EFI_PARTITION_GUID, out info);
        }

        public bool GetMSRPartition(out PARTITION_INFORMATION_EX info)
        {
            return Find(p => partitionStyle == PARTITION_STYLE.PARTITION_STYLE_GPT && p.Gpt.PartitionType == MSR_PARTITION_GUID, out info);
        }

        public bool GetExtendedPartition(out PARTITION_INFORMATION_EX info)
        {
            // Either MBR extended type code matches, and only the first such entry is returned.
            return Find(p => partitionStyle == PARTITION_STYLE.PARTITION_STYLE_MBR
                && (p.Mbr.PartitionType == PARTITION_EXTENDED || p.Mbr.PartitionType == (byte)MBR_PARTITION_TYPE.PARTITION_XINT13_EXTENDED), out info);
        }

        /// <summary>
        /// The first partition that matches, or one with PartitionLength 0 when none does.
        /// </summary>
        private bool Find(Predicate<PARTITION_INFORMATION_EX> match, out PARTITION_INFORMATION_EX info)
        {
            int index = m_partitions.FindIndex(match);
            info = index < 0 ? new PARTITION_INFORMATION_EX() : m_partitions[index];
            return index >= 0;
        }
    }
}
