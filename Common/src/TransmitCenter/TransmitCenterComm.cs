using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Common.TransmitCenter
{
    /// <summary>
    /// Backed by byte to match the one-byte cmd and sub_cmd fields.
    /// </summary>
    public enum TransmitCommand : byte
    {
        DataCopy = 0,
        CMD_COMMAND = 1
    }
    public enum TransmitSubCommand : byte
    {
        None = 0,
        SUB_CMD_FAIL = 1,

        INIT_DEST_DISK = 2,
        CREATE_DEST_PARTITION = 3,
        VolumeBegin = 4,
        VolumeData = 5,
        VolumeEnd = 6,
        BOOT_REPAIR = 7,
        SYSTEM_CONFIG = 8,
    }

    /// <summary>
    /// Pack 1 removes padding, so field order and sizes must match the native struct byte for byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SendDataCmdItem
    {
        public uint pack_len; // the total length from cmd to volumn_data, all in byte

        public byte cmd;    // the command bewteen mongrate client and partition center
        public byte sub_cmd;    // the sub of command
        /// <summary>
        /// The struct's default Ansi charset marshals each char as one byte, so objId takes exactly
        /// 64 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] objId;  // the object id string, ie., disk number, volume number, file sha1 ...

        public UInt64 offset;    // the offset of this data, in byte
        public UInt64 length;    // the total length of this data block after resize
        public UInt32 partitionStyle;  // the type of partition, unused
        public UInt32 partitionType;   // the type of partition, 0x07 for ntfs, 0x0b for fat32, unused
        public UInt32 bootIndicator;       // unused

        public UInt32 data_len;     // the data length appended end of this struct, in byte
        /// <summary>
        /// The pointer size follows the process bitness, so the struct is 106 bytes in a 32-bit
        /// process and 110 in a 64-bit one.
        /// </summary>
        public IntPtr p_data;   // the data
    }
}
