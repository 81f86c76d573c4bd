/*
 * MBR part of the drive layout union: disk signature and checksum.
 */
namespace DiskUtility.Win32
{
    public struct DRIVE_LAYOUT_INFORMATION_MBR
    {
        public uint Signature;

        public uint CheckSum;
    }
}
