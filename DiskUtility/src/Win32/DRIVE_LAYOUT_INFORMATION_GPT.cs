/*
 * GPT part of the drive layout union: disk GUID, usable range, entry limit.
 */
using System;

namespace DiskUtility.Win32
{
    public struct DRIVE_LAYOUT_INFORMATION_GPT
    {
        public Guid DiskId;

        public Int64 StartingUsableOffset;

        public Int64 UsableLength;

        public uint MaxPartitionCount;
    }
}
