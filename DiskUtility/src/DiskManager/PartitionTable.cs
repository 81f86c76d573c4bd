/*
 * Plain structs mirroring one MBR partition entry: boot flag, type byte, start and end CHS
 * addresses, first sector and sector count.
 */
using System;

namespace DiskUtility.DiskManager
{
    public struct CHS
    {
        public Byte Head;
        public Byte Sector;

        public UInt16 Cylinder;
    }

    public struct PartitionTable
    {
        public Byte BootFlag;
        public CHS StartCHS;
        public Byte SystemID;
        public CHS EndCHS;
        public UInt32 RelativeSectors;
        public UInt32 TotalSectors;
    }
}
