/*
 * A volume's run on one disk: disk number, byte offset, length.
 */
using System;

namespace DiskUtility.Win32
{
    public struct DISK_EXTENT
    {
        public uint DiskNumber;

        public Int64 StartingOffset;

        public Int64 ExtentLength;
    }
}
