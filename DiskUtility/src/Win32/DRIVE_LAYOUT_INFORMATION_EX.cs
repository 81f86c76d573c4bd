/*
 * Explicit-layout mirror of the Win32 drive layout header; the MBR and GPT members overlap at byte
 * 8, so only the one PartitionStyle names holds data.
 */
using System.Runtime.InteropServices;

namespace DiskUtility.Win32
{
    [StructLayout(LayoutKind.Explicit)]
    public struct DRIVE_LAYOUT_INFORMATION_EX
    {
        [FieldOffset(0)]
        public PARTITION_STYLE PartitionStyle;

        [FieldOffset(4)]
        public uint PartitionCount;

        //union _WIN32_DISK_INFORMATION
        [FieldOffset(8)]
        public DRIVE_LAYOUT_INFORMATION_MBR Mbr;

        [FieldOffset(8)]
        public DRIVE_LAYOUT_INFORMATION_GPT Gpt;
    }
}
