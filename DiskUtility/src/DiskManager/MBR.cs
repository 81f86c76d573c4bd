using System;

namespace DiskUtility.DiskManager
{
    /// <summary>
    /// The four primary entries of a master boot record, read from its first sector.
    /// </summary>
    public class MBR
    {
        public PartitionTable[] PartTable = new PartitionTable[4];

        public MBR(byte[] sector)
        {
            for (int i = 0; i < 4; i++)
            {
                // Entries are 16 bytes from offset 446; numbers are little-endian.
                int at = 446 + 16 * i;
                PartTable[i].BootFlag = sector[at];
                PartTable[i].StartCHS = ReadCHS(sector, at + 1);
                PartTable[i].SystemID = sector[at + 4];
                PartTable[i].EndCHS = ReadCHS(sector, at + 5);
                PartTable[i].RelativeSectors = BitConverter.ToUInt32(sector, at + 8);
                PartTable[i].TotalSectors = BitConverter.ToUInt32(sector, at + 12);
            }
        }

        /// <summary>
        /// Head, then sector in the low 6 bits with cylinder bits 8-9 above it, then cylinder bits 0-7.
        /// </summary>
        private static CHS ReadCHS(byte[] sector, int at)
        {
            CHS chs = new CHS();
            chs.Head = sector[at];
            chs.Sector = (byte)(sector[at + 1] & 0x3F);
            chs.Cylinder = (UInt16)(((sector[at + 1] & 0xC0) << 2) | sector[at + 2]);
            return chs;
        }
    }
}
