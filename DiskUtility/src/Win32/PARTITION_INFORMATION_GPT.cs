using System;
using System.Runtime.InteropServices;

namespace DiskUtility.Win32
{
    /// <summary>
    /// The GPT member of the PARTITION_INFORMATION_EX union; 112 bytes natively, the name and
    /// attributes after PartitionId are not read.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 112)]
    public struct PARTITION_INFORMATION_GPT
    {
        [FieldOffset(0)]
        public Guid PartitionType;

        [FieldOffset(16)]
        public Guid PartitionId;
    }
}
