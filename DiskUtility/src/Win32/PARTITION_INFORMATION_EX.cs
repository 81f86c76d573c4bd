/*
 * Explicit-layout mirror of the Win32 partition record, with fields at offsets 0, 8, 16, 24, 28
 * and 32; the MBR and GPT members share byte 32, so only the one PartitionStyle selects is
 * meaningful.
 */
using System;
using System.Runtime.InteropServices;

namespace DiskUtility.Win32
{
    [StructLayout(LayoutKind.Explicit)]
    public struct PARTITION_INFORMATION_EX
    {
        [FieldOffset(0)]
        public PARTITION_STYLE PartitionStyle;

        [FieldOffset(8)]
        public Int64 StartingOffset;

        [FieldOffset(16)]
        public Int64 PartitionLength;

        [FieldOffset(24)]
        public uint PartitionNumber;

        [FieldOffset(28),MarshalAs(UnmanagedType.U1)]
        public bool RewritePartition;

        [FieldOffset(32)]
        public PARTITION_INFORMATION_MBR Mbr;

        [FieldOffset(32)]
        public PARTITION_INFORMATION_GPT Gpt;
    }
}
