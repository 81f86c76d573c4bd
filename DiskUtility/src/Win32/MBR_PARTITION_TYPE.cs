/*
 * MBR partition type byte values for the two partition kinds named.
 */
using System;

namespace DiskUtility.Win32
{
    public enum MBR_PARTITION_TYPE : Byte
    {
        PARTITION_IFS = 7,
        PARTITION_XINT13_EXTENDED = 15
    }
}
