namespace DiskUtility.Win32
{
    /*
    typedef struct _PARTITION_INFORMATION_EX {
        PARTITION_STYLE PartitionStyle;
        LARGE_INTEGER StartingOffset;
        LARGE_INTEGER PartitionLength;
        DWORD PartitionNumber;
        BOOLEAN RewritePartition;
        union {
            PARTITION_INFORMATION_MBR Mbr;
            PARTITION_INFORMATION_GPT Gpt;
        };
    } PARTITION_INFORMATION_EX
    */
}
