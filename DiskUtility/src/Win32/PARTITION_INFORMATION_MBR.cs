using System.Runtime.InteropServices;

namespace DiskUtility.Win32
{
    /// <summary>
    /// The MBR member of the PARTITION_INFORMATION_EX union; 24 bytes natively.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct PARTITION_INFORMATION_MBR
    {
        [FieldOffset(0)]
        public byte PartitionType;

        [FieldOffset(1), MarshalAs(UnmanagedType.U1)]
        public bool BootIndicator;
    }
}
