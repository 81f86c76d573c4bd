using System;
using System.Runtime.InteropServices;

namespace DiskUtility.Win32
{
    /// <summary>
    /// The native NTFS_VOLUME_DATA_BUFFER returned by FSCTL_GET_NTFS_VOLUME_DATA; 96 bytes, only
    /// the members that Volume reads are named.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 96)]
    public struct VolumeInfo
    {
        [FieldOffset(8)]
        public Int64 NumberSectors;

        [FieldOffset(16)]
        public Int64 TotalClusters;

        [FieldOffset(24)]
        public Int64 FreeClusters;

        [FieldOffset(40)]
        public int BytesPerSector;

        [FieldOffset(44)]
        public int BytesPerCluster;

        [FieldOffset(56)]
        public Int64 MftValidDataLength;

        [FieldOffset(64)]
        public Int64 MftStartLcn;

        [FieldOffset(80)]
        public Int64 MftZoneStart;

        [FieldOffset(88)]
        public Int64 MftZoneEnd;
    }
}
