/*
 * Byte-sized codes naming two GPT partition kinds, MSR and data.
 */
using System;

namespace DiskUtility.Win32
{
    public enum GPT_PARTITION_TYPE : Byte
    {
        PARTITION_MSR = 0x02,
        PARTITION_DATA = 0x03
    }
}
